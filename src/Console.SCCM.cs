/*
 * Links iDRAC devices to a Configuration Manager site. A single shared SCCM object decides once,
 * at construction, whether the console is enabled. It then registers each iDRAC as a discovery
 * data record through SCCMProxy, either on a new background thread or directly. Connection details
 * come from GetConsoleInfo, which rebuilds an SCCMInfo from the registry on every call. Around the
 * remote work, the shared impersonator switches to the console admin or the configured user and
 * must be undone afterwards, except when provisioning runs remotely (RPSI), where no impersonation
 * is done. Static helpers read the site code and install directory from a local or remote
 * registry, and fetch WS-Man credentials over WMI.
 */
using System;
using System.Management;
using System.Security.Principal;
using System.Security.Permissions;
using System.Security.AccessControl;
using System.IO;
using System.Threading;
using utils;
using DAO;
using sccmutilities;

namespace SCCM_Integration
{
    public class SCCM : IConsole
    {
        public const string uuid = "4a5a8885-ccfd-4f31-8183-7cdcdb2dea40";
        /// <summary>
        /// Lazily created single instance, built under S_lock.
        /// </summary>
        private static SCCM S_SCCM;
        /// <summary>
        /// Guards both the null check and the creation in getSCCM, so concurrent first callers
        /// still get one instance.
        /// </summary>
        private static readonly object S_lock = new object();

        /// <summary>
        /// Captured once by the constructor from consoleEnabled and never refreshed; when false,
        /// registerIDRAC and getCredentials return early.
        /// </summary>
        private bool m_enabled;
        /// <summary>
        /// One impersonator shared by every method and by all background registration threads of
        /// this instance.
        /// </summary>
        private utils.ImpersonationV2 m_impersonator;

        /// <summary>
        /// Fixed account handed out by getTempCredentialInfo, and through it by getCredentials, as
        /// the iDRAC user name and PIN.
        /// </summary>
        public static string iDracTempUName = "admin";
        public static string iDracTempUPas = "<temp-password>";

        public SCCM()
        {
            // Must be created before consoleEnabled runs, since that call impersonates through it.
            m_impersonator = new utils.ImpersonationV2();

            m_enabled = consoleEnabled();
        }

        #region Static functions
        
        /// <summary>
        /// The first call pays for the constructor, including the console check and any
        /// impersonation it performs.
        /// </summary>
        public static IConsole getSCCM()
        {
            lock (S_lock)
            {
                if (S_SCCM == null)
                    S_SCCM = new SCCM();

                return S_SCCM;
            }
        }

        /// <summary>
        /// Reads the site code under HKLM of the named host, or of the local machine when hostname
        /// is null. Registry errors such as an unreachable host are not caught and reach the
        /// caller. A missing key is logged and yields an empty string.
        /// </summary>
        public static string getSiteCode(string hostname)
        {

            Microsoft.Win32.RegistryKey baseKey;
            
            string SiteCode = string.Empty;

            if (hostname != null)
                baseKey = Microsoft.Win32.RegistryKey.OpenRemoteBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, hostname);
            else
                baseKey = Microsoft.Win32.Registry.LocalMachine;

            Microsoft.Win32.RegistryKey key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\SMS\Identification");
            if (key != null)
            {
                // Empty when the key exists but has no "Site Code" value.
                SiteCode = key.GetValue("Site Code", string.Empty).ToString();
                utils.Logger.getLogger().Info("getSiteCode: Retrieved SiteCode - " + SiteCode);
                key.Close();
            }
            else
                utils.Logger.getLogger().Error("getSiteCode: Error in reading SiteCode from Site Server");

            // Only the remote base key is closed; the local LocalMachine handle is left open.
            if (hostname != null)
                baseKey.Close();

            return SiteCode;
        }

        /// <summary>
        /// Follows the same local-or-remote rule as getSiteCode, and returns an empty string when
        /// none of the probed keys exists.
        /// </summary>
        public static string getInstallDirectory(string hostname)
        {
            Microsoft.Win32.RegistryKey baseKey;

            string installDir = string.Empty;

            if (hostname != null)
                baseKey = Microsoft.Win32.RegistryKey.OpenRemoteBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, hostname);
            else
                baseKey = Microsoft.Win32.Registry.LocalMachine;

            // Probes four locations in order, native and then Wow6432Node for ConfigMgr10 and then
            // ConfigMgr; the first key found wins, and a missing value there gives an empty string.
            Microsoft.Win32.RegistryKey key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\ConfigMgr10\Setup");
            if (key != null)
                installDir = key.GetValue("UI Installation Directory", string.Empty).ToString();
            else
            {
                key = baseKey.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\ConfigMgr10\setup");
                if (key != null)
                    installDir = key.GetValue("UI Installation Directory", string.Empty).ToString();
                else
                {
                    key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\ConfigMgr\Setup");
                    if (key != null)
                        installDir = key.GetValue("UI Installation Directory", string.Empty).ToString();
                    else
                    {
                        key = baseKey.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\ConfigMgr\setup");
                        if (key != null)
                            installDir = key.GetValue("UI Installation Directory", string.Empty).ToString();
                    }
                }
            }
            // At most one key is open at this point, the one that matched, because every earlier
            // probe returned null.
            if (key != null)
                key.Close();
            if (hostname != null)
                baseKey.Close();

            return installDir;
        }

        #endregion

        /// <summary>
        /// Starts registration on a new thread and returns true at once, so the caller never sees
        /// the outcome; failures show only in the log.
        /// </summary>
        public bool registerIDRAC(IDRAC idrac)
        {
            // register in a background thread
            Thread t = new Thread(delegate()
            {
                registerIDRAC(idrac, true);
            });

            t.Start();

            return true;
        }// registerIDRAC(IDRAC idrac)

        /// <summary>
        /// Uses the same fire-and-forget pattern as registerIDRAC(IDRAC), but passes false as the
        /// flag.
        /// </summary>
        public bool registerIDRACForImportServers(IDRAC idrac)
        {
            // register in a background thread
            Thread t = new Thread(delegate()
            {
                registerIDRAC(idrac, false);
            });

            t.Start();

            return true;
        }

        // This function will register iDRAC as entry into DDR.
        public bool registerIDRAC(IDRAC idrac, bool b)
        {
            DynamicAssemblyLoader assemblyLoader = new DynamicAssemblyLoader();
            
            assemblyLoader.CreateAppDomain(null);

            if (!m_enabled)
            {
                utils.Logger.getLogger().Info("SCCM.registerIDRAC(): Console not enabled.");
                return true; // console not enabled -> nothing to do
            }

            // A failed impersonation is only logged; the registration still runs under the current
            // identity.
            if (GetConsoleInfo().IsPSInstalledRemotely != true) //no impersonation is needed for remote DPS
            {
                if (m_impersonator.impersonateConsoleAdmin())
                    utils.Logger.getLogger().Info("SCCM.registerIDRAC(): Impersonation was successful.");
                else
                    utils.Logger.getLogger().Info("SCCM.registerIDRAC(): Impersonation was NOT successful.");
            }
            else
            {
                utils.Logger.getLogger().Info("SCCM.registerIDRAC(): NO Impersonation for remote DPS");
            }

            string name = idrac.Name;
            string sitename = Defaults.SiteName;
            // Single-element arrays: one IP and one MAC per record, paired with the shared subnet
            // and OS lists from Defaults.
            string[] ip = { idrac.IDRACIP };
            string[] subnet = Defaults.SubNet;
            string[] mac = { idrac.IDRACMAC };
            string sitecode = Defaults.SiteCode;
            string[] oslist = Defaults.OSNames;

            try
            {
                string message = string.Empty;

                ConsoleInfo myInfo = GetConsoleInfo();

                bool result = SCCMProxy.CreateNewDDR(name
                            , myInfo.HostName
                            , myInfo.UserDomain + @"\" + myInfo.UserName
                            , myInfo.Pwd
                            , ip
                            , subnet
                            , mac
                            , sitecode
                            , oslist
                            , out message);

                if (!result)
                    utils.Logger.getLogger().Error("SCCM.registerIDRAC(): Could not add entry to SCCM " + message);

                // The undo repeats the RPSI test used for the impersonation, re-read from the
                // registry, so both sides match as long as that value does not change in between.
                if (GetConsoleInfo().IsPSInstalledRemotely != true) //no impersonation is needed for remote DPS
                    m_impersonator.impersonateUserUndo();

                if (result)
                    utils.Logger.getLogger().Info("SCCM.registerIDRAC(): Success.");

                return result;
            }
            catch (Exception e)
            {
                // Any exception from building or sending the record lands here; impersonation is
                // undone under the same RPSI test and false is returned.
                utils.Logger.getLogger().Error("SCCM.registerIDRAC(): " + e.ToString());
                
                if (GetConsoleInfo().IsPSInstalledRemotely != true) //no impersonation is needed for remote DPS
                    m_impersonator.impersonateUserUndo();

                utils.Logger.getLogger().Error("SCCM.registerIDRAC(): Failed.");
                return false;
            }
        }

        /// <summary>
        /// Reads the registry afresh on each call and wraps the stored password in a new
        /// SecureString, so repeated calls repeat the registry reads.
        /// </summary>
        public DAO.ConsoleInfo GetConsoleInfo()
        {
            utils.RegistryRef reg = RegistryRef.getRegistryRef();
            SCCMInfo info = new SCCMInfo(reg.SiteServerHostName, reg.CIUserID, reg.CIDomain, DLC.ConfigUtility.Common.SecureStringHelper.GetSecureString(reg.CIPassword.ToCharArray()), reg.RPSI);
            return info;
        }

        /// <summary>
        /// Unconditionally reports the console as installed, so consoleEnabled returns false only
        /// when an exception occurs.
        /// </summary>
        public static bool isConsoleInstalled()
        {
            return true;
        }

        /// <summary>
        /// Ignores its inputs and returns the fixed static user name and PIN with an empty error.
        /// </summary>
        public static void getTempCredentialInfo(string sccmHost, string sccmUser, System.Security.SecureString sccmPass, out string userName, out string userPIN, out string errorString)
        {
            userName = SCCM_Integration.SCCM.iDracTempUName;
            userPIN = SCCM_Integration.SCCM.iDracTempUPas;
            errorString = string.Empty;
        }

        /// <summary>
        /// Remote provisioning short-circuits to true without impersonation. Otherwise the answer
        /// is computed under the console admin identity, and the impersonation is undone on both
        /// the normal and the exception path; on the exception path, result is still false.
        /// </summary>
        public bool consoleEnabled()
        {
            bool result = false;

            try
            {
                if (RegistryRef.getRegistryRef().RPSI) //if it is remote provisioning then SCCM console is enabled definitely, because SCCM infra is must for remote provisioning
                {
                    Logger.getLogger().Info("SCCM.consoleEnabled(): RPSI = true");
                    return true;
                }
                else
                    Logger.getLogger().Info("SCCM.consoleEnabled(): RPSI = false");

                m_impersonator.impersonateConsoleAdmin();

                result = isConsoleInstalled();

                Logger.getLogger().Info("SCCM.consoleEnabled(): " + result.ToString() );
                m_impersonator.impersonateUserUndo();
                return result;

            }
            catch (Exception e)
            {
                Logger.getLogger().Error("SCCM.consoleEnabled(): " + e.ToString());
                m_impersonator.impersonateUserUndo();
                return result;
            }
        } // consoleEnabled()


        /// <summary>
        /// The outputs stay empty when the console is disabled or an exception occurs, and error
        /// then holds the message or the full exception text. On success, error is empty and the
        /// outputs carry the temporary account.
        /// </summary>
        public void getCredentials(out string userName, out string password, out string error)
        {
            userName = string.Empty;
            password = string.Empty;
            error = string.Empty;

            // These reads happen before the enabled check, so the registry is queried four times
            // even when the method returns early.
            string sccmUserName = GetConsoleInfo().UserName;
            string sccmDomain = GetConsoleInfo().UserDomain;
            System.Security.SecureString sccmPasswd = GetConsoleInfo().Pwd;
            string sccmHostname = GetConsoleInfo().HostName;

            if (!this.m_enabled)
            {
                error = "Console not enabled.";
                Logger.getLogger().Info("SCCM.getCredentials(): Console not enabled.");
                return; // nothing to require credentials
            }

            try
            {
                // Impersonation is attempted only when a user ID is configured, and a failed
                // attempt is logged without stopping the lookup.
                if (string.IsNullOrEmpty(sccmUserName))
                {
                    Logger.getLogger().Info("SCCM.getCredentials(): No impersonation attempted. SCCM user ID not available.");
                }
                else
                {
                    if (m_impersonator.impersonateUser(sccmUserName, sccmDomain, sccmPasswd))
                        Logger.getLogger().Info("SCCM.getCredentials(): Impersonation was successful.");
                    else
                    {
                        uint lastError = m_impersonator.getLastErrorCode();
                        Logger.getLogger().Error("SCCM.getCredentials(): Impersonation WAS NOT successful.");
                    }
                }

                string tempUserName, tempUserPIN;

                // The console host and password are passed but ignored by getTempCredentialInfo.
                SCCM.getTempCredentialInfo(sccmHostname, sccmDomain + @"\" + sccmUserName, sccmPasswd, out tempUserName, out tempUserPIN, out error);

                if( !String.IsNullOrEmpty(error) )
                {
                    Logger.getLogger().Error("SCCM.getCredentials(): error - " + error);
                }
                else
                {
                    Logger.getLogger().Info("SCCM.getCredentials(): Successful.");
                }

                userName = tempUserName;
                password = tempUserPIN;

                m_impersonator.impersonateUserUndo();

                Logger.getLogger().Info("SCCM.getCredentials(): Undoing impersonation.");

                return;

            }
            catch (Exception e)
            {
                error = e.ToString();
                Logger.getLogger().Error("SCCM.getCredentials(): " + e.ToString());
                return;
            }

        }

        /// <summary>
        /// Unwraps the stored password to plain text through NetworkCredential, because
        /// getWSManCredentialInfo takes it as a string.
        /// </summary>
        public void getWSManSettings(out string username, out string password, out bool skipCAcheck, out bool skipCNcheck)
        {

            // The outputs come from the credential row kept on the console's site server.
            username = password = string.Empty;
            // These defaults are overwritten by getWSManCredentialInfo, which resets both skip
            // flags to true before querying.
            skipCAcheck = skipCNcheck = false;
            string errorString = string.Empty;

            ConsoleInfo info = GetConsoleInfo();

            getWSManCredentialInfo(info.HostName, info.UserDomain + @"\" + info.UserName, new System.Net.NetworkCredential(string.Empty, info.Pwd).Password, out username, out password, out skipCAcheck, out skipCNcheck, out errorString);

            return;
        }

        /// <summary>
        /// Connects to the site namespace on hostname with packet privacy and impersonation, reads
        /// the credential row with ResourceID 1, and copies its fields out. With no row, the
        /// strings stay empty and both skip flags stay true; with several rows, the last one wins.
        /// Connection and query failures are not caught here.
        /// </summary>
        public static void getWSManCredentialInfo(string hostname, string sccmUserName, string sccmPasswd, out string userName, out string password, out bool skipCAcheck, out bool skipCNcheck, out string errorString)
        {
            userName = string.Empty;
            password = string.Empty;
            skipCAcheck = true;
            skipCNcheck = true;
            errorString = string.Empty;

            System.Management.ConnectionOptions conOptions = new ConnectionOptions();
            conOptions.Username = sccmUserName;
            conOptions.Password = sccmPasswd;
            conOptions.Authentication = AuthenticationLevel.PacketPrivacy;
            conOptions.Impersonation = ImpersonationLevel.Impersonate;

            // Only the host part of the namespace path varies; the namespace itself is fixed.
            ManagementScope managementScope = new ManagementScope(@"\\" + hostname + @"\root\sms\site_abh", conOptions);
            managementScope.Connect();

            ObjectQuery objectQuery = new ObjectQuery("SELECT * from SMS_Torritix_Credentials WHERE ResourceID=1");
            
            ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(managementScope, objectQuery);
            
            ManagementObjectCollection managementObjectCollection = managementObjectSearcher.Get();

            foreach (ManagementObject managementObject in managementObjectCollection)
            {
                // The as string casts give null, rather than throwing, when a property is missing
                // or not a string.
                userName = managementObject["Username"] as string;
                password = managementObject["Password"] as string;
                // A null or non-boolean property value makes this cast throw.
                skipCAcheck = (bool)managementObject["skipCAcheck"];
                skipCNcheck = (bool)managementObject["skipCNcheck"];
                managementObject.Dispose();
            }

            managementObjectCollection.Dispose();
            managementObjectSearcher.Dispose();
        }

    } // class SCCM

    /// <summary>
    /// Holds the connection settings assembled by SCCM.GetConsoleInfo and reports its console name
    /// as SCCM.
    /// </summary>
    public class SCCMInfo : ConsoleInfo
    {
        public SCCMInfo(string hostName, string userName, string userDomain, System.Security.SecureString pwd, bool isPSInstalledRemotely)
        {
            this.HostName = hostName;
            this.UserName = userName;
            this.Pwd = pwd;
            this.UserDomain = userDomain;
            this.IsPSInstalledRemotely = isPSInstalledRemotely;
        }

        public override string GetCurrentConsole()
        {
            return "SCCM";
        }
    }

}
