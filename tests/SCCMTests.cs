/*
 * Tests the SCCM integration against the local registry and the in-process WMI namespaces. Each
 * test starts with the install, identification and settings keys cleared and seeds what it needs.
 * The tests cover the site-code and install-directory lookups, console info, credentials, WSMan
 * settings, and the SMS_R_System records produced by registration. The namespaces live in a static
 * dictionary, so rows put by one test remain visible to later tests in the same process.
 */
using System;
using System.Management;
using System.Net;
using System.Threading;
using DAO;
using Microsoft.Win32;
using SCCM_Integration;
using Xunit;

// The tests share the local registry and SCCM's singleton.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SCCM_Integration.Tests
{
    public class SCCMTests : IDisposable
    {
        private const string Settings = @"SOFTWARE\Provisioner";
        private const string Identification = @"SOFTWARE\Microsoft\SMS\Identification";
        /// <summary>
        /// The 64-bit and Wow6432Node setup keys for ConfigMgr10 and ConfigMgr; a later test
        /// expects entry 0 to win over entry 3.
        /// </summary>
        private static readonly string[] InstallKeys =
        {
            @"SOFTWARE\Microsoft\ConfigMgr10\Setup", @"SOFTWARE\Wow6432Node\Microsoft\ConfigMgr10\setup",
            @"SOFTWARE\Microsoft\ConfigMgr\Setup", @"SOFTWARE\Wow6432Node\Microsoft\ConfigMgr\setup"
        };

        public SCCMTests()
        {
            // xUnit builds a new instance for each test, so clearing here removes anything left by
            // an earlier, aborted run, and Dispose clears again afterwards.
            Dispose();
        }

        public void Dispose()
        {
            foreach (string key in InstallKeys)
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            Registry.LocalMachine.DeleteSubKeyTree(Identification, false);
            Registry.LocalMachine.DeleteSubKeyTree(Settings, false);
        }

        private static void Set(string key, string name, string value)
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
                k.SetValue(name, value);
        }

        private static void SetSettings(string host, string rpsi, string password)
        {
            Set(Settings, "SiteServerHostName", host);
            Set(Settings, "CIUserID", "ciadmin");
            Set(Settings, "CIDomain", "LAB");
            Set(Settings, "RPSI", rpsi);
            // A null password leaves CIPassword unwritten, which the disabled-console test relies
            // on.
            if (password != null)
                Set(Settings, "CIPassword", password);
        }

        private static ManagementObjectCollection Query(string nameSpace, string wql)
        {
            // No Connect call is made here; the stub's Select connects lazily, creating an empty
            // namespace if none exists.
            return new ManagementObjectSearcher(new ManagementScope(nameSpace, new ConnectionOptions()), new ObjectQuery(wql)).Get();
        }

        private static void PutCredentials(string nameSpace, int resourceID, string user, bool skip)
        {
            ManagementObject row = new ManagementClass(new ManagementScope(nameSpace, new ConnectionOptions()), new ManagementPath("SMS_Torritix_Credentials"), null).CreateInstance();
            row["ResourceID"] = resourceID;
            row["Username"] = user;
            // The password is derived from the user ("wsman1" becomes "wsman1-pw"), and
            // skipCNcheck is the opposite of skipCAcheck, so skip = false stores CA false and CN
            // true.
            row["Password"] = user + "-pw";
            row["skipCAcheck"] = skip;
            row["skipCNcheck"] = !skip;
            row.Put();
        }

        [Fact]
        public void GetSiteCodeReadsIdentificationKey()
        {
            // With the Identification key deleted by the constructor, an empty string is expected,
            // not null.
            Assert.Equal("", SCCM.getSiteCode(null));
            Set(Identification, "Site Code", "P01");
            Assert.Equal("P01", SCCM.getSiteCode(null));
        }

        [Fact]
        public void GetInstallDirectoryTakesFirstKeyFound()
        {
            Assert.Equal("", SCCM.getInstallDirectory(null));
            // The lower-priority key is written first, so the assertion shows that lookup order,
            // not write order, decides the result.
            Set(InstallKeys[3], "UI Installation Directory", @"C:\Old");
            Set(InstallKeys[0], "UI Installation Directory", @"C:\CM10");
            Assert.Equal(@"C:\CM10", SCCM.getInstallDirectory(null));
        }

        [Fact]
        public void GetConsoleInfoCarriesSettings()
        {
            SetSettings("siteserver", "true", "secret");
            ConsoleInfo info = new SCCM().GetConsoleInfo();
            Assert.Equal("SCCM", info.GetCurrentConsole());
            Assert.Equal("siteserver", info.HostName);
            Assert.Equal("ciadmin", info.UserName);
            Assert.Equal("LAB", info.UserDomain);
            // NetworkCredential is used only to read the SecureString back as plain text.
            Assert.Equal("secret", new NetworkCredential(string.Empty, info.Pwd).Password);
            // RPSI "true" is expected to come through as IsPSInstalledRemotely.
            Assert.True(info.IsPSInstalledRemotely);
        }

        [Fact]
        public void EnabledConsoleGivesTempCredentials()
        {
            SetSettings("siteserver", "false", "secret");
            string user, password, error;
            new SCCM().getCredentials(out user, out password, out error);
            Assert.Equal(SCCM.iDracTempUName, user);
            Assert.Equal(SCCM.iDracTempUPas, password);
            Assert.Equal("", error);
        }

        [Fact]
        public void ConsoleMadeWhileDisabledDoesNothing()
        {
            SetSettings("disabledhost", "false", null);
            SCCM console = new SCCM();
            // The password is written only after construction, and the console is still expected
            // to be disabled, so enablement is expected to be settled when SCCM is built.
            Set(Settings, "CIPassword", "secret");

            string user, password, error;
            console.getCredentials(out user, out password, out error);
            Assert.Equal("Console not enabled.", error);
            Assert.Equal("", user);

            Defaults.SiteCode = "D01";
            // Registration is expected to report true even while disabled, yet leave no record in
            // the namespace.
            Assert.True(console.registerIDRAC(new IDRAC { Name = "idrac-off", IDRACIP = "192.0.2.9", IDRACMAC = "00:00:5E:00:53:09" }, true));
            Assert.Empty(Query(@"\\disabledhost\root\sms\site_D01", "SELECT * FROM SMS_R_System"));
        }

        [Fact]
        public void RegisteredControllersBecomeDiscoveryRecords()
        {
            SetSettings("siteserver", "true", "secret");
            Defaults.SiteCode = "R01";
            IConsole console = SCCM.getSCCM();
            Assert.True(console.registerIDRAC(new IDRAC { Name = "idrac-1", IDRACIP = "192.0.2.1", IDRACMAC = "00:00:5E:00:53:01" }));
            Assert.True(console.registerIDRACForImportServers(new IDRAC { Name = "idrac-2", IDRACIP = "192.0.2.2", IDRACMAC = "00:00:5E:00:53:02" }));

            string nameSpace = @"\\siteserver\root\sms\site_R01";
            // The loop polls up to 100 × 100 ms, about 10 seconds, until both records appear.
            for (int i = 0; i < 100 && Query(nameSpace, "SELECT * FROM SMS_R_System").Count < 2; i++)
                Thread.Sleep(100);

            for (int n = 1; n <= 2; n++)
            {
                // The quoted WHERE value takes the stub's single-quoted branch, and Assert.Single
                // fails if the name matches no record or more than one.
                ManagementObject record = Assert.Single(Query(nameSpace, "SELECT * FROM SMS_R_System WHERE Name = 'idrac-" + n + "'"));
                // xUnit compares the arrays element by element.
                Assert.Equal(new[] { "192.0.2." + n }, record["IPAddresses"]);
                Assert.Equal(new[] { "00:00:5E:00:53:0" + n }, record["MACAddresses"]);
                Assert.Equal(Defaults.SubNet, record["IPSubnets"]);
                Assert.Equal(Defaults.OSNames, record["OperatingSystemNameandVersion"]);
            }
        }

        [Fact]
        public void WSManSettingsComeFromSiteServerRowOne()
        {
            SetSettings("localhost", "true", "secret");
            // The row for ResourceID 2 has different values, so the assertions show that row 1 is
            // the one chosen.
            PutCredentials(@"\\localhost\root\sms\site_abh", 1, "wsman1", false);
            PutCredentials(@"\\localhost\root\sms\site_abh", 2, "wsman2", true);

            string user, password;
            bool skipCA, skipCN;
            new SCCM().getWSManSettings(out user, out password, out skipCA, out skipCN);
            Assert.Equal("wsman1", user);
            Assert.Equal("wsman1-pw", password);
            Assert.False(skipCA);
            Assert.True(skipCN);
        }

        [Fact]
        public void WSManCredentialInfoWithoutRowSkipsChecks()
        {
            string user, password, error;
            bool skipCA, skipCN;
            // No credential row exists on the host "norows", so empty strings are expected and
            // both checks are expected to be skipped.
            SCCM.getWSManCredentialInfo("norows", @"LAB\ciadmin", "secret", out user, out password, out skipCA, out skipCN, out error);
            Assert.Equal("", user);
            Assert.Equal("", password);
            Assert.True(skipCA);
            Assert.True(skipCN);
        }
    }
}
