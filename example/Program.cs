/*
 * Runs the provisioning-server side on one machine, in this order: it seeds HKLM with the
 * integration settings and a site code, puts a WSMan credential row into a WMI namespace, gets the
 * console integration and prints its console info, then registers one controller for each
 * name,ip,mac argument. It then polls SMS_R_System, prints each record found, and ends by printing
 * the controller credentials and WSMan settings that the integration reports.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Threading;
using DAO;
using Microsoft.Win32;
using SCCM_Integration;

namespace Example
{
    /// <summary>
    /// Does the provisioning server's part: writes what an installer and the site server would hold
    /// on this machine, loads the console integration and registers the controllers given as
    /// name,ip,mac arguments.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            Trace.Listeners.Add(new ConsoleTraceListener());

            // This is the same key RegistryRef reads, so the integration sees these values when it
            // is called below.
            using (RegistryKey settings = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Provisioner"))
            {
                settings.SetValue("SiteServerHostName", "localhost");
                settings.SetValue("RPSI", "true");
                settings.SetValue("CIUserID", "ciadmin");
                settings.SetValue("CIDomain", "LAB");
                settings.SetValue("CIPassword", "example-password");
            }
            using (RegistryKey identification = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\SMS\Identification"))
                identification.SetValue("Site Code", "EX1");

            // The tests expect getWSManSettings to read the row with ResourceID 1 from this
            // namespace on the SiteServerHostName host, which is localhost here.
            ManagementObject row = new ManagementClass(new ManagementScope(@"\\localhost\root\sms\site_abh", new ConnectionOptions()), new ManagementPath("SMS_Torritix_Credentials"), null).CreateInstance();
            row["ResourceID"] = 1;
            row["Username"] = "wsman";
            row["Password"] = "wsman-password";
            row["skipCAcheck"] = false;
            row["skipCNcheck"] = false;
            row.Put();

            IConsole console = SCCM.getSCCM();
            // getSiteCode reads the Site Code value written just above, so this gives "EX1" and
            // the search below targets \\localhost\root\sms\site_EX1.
            Defaults.SiteCode = SCCM.getSiteCode(null);
            ConsoleInfo info = console.GetConsoleInfo();
            Console.WriteLine("Console: " + info.GetCurrentConsole() + " on " + info.HostName + " as " + info.UserDomain + @"\" + info.UserName);

            int registered = 0;
            foreach (string arg in args)
            {
                string[] fields = arg.Split(',');
                // Only exactly three comma-separated fields are accepted: "a,b" and "a,b,c,d" are
                // skipped, while ",," passes as three empty fields.
                if (fields.Length != 3)
                {
                    Console.WriteLine("Skipped '" + arg + "': expected <name>,<ip>,<mac>");
                    continue;
                }
                console.registerIDRAC(new IDRAC { Name = fields[0], IDRACIP = fields[1], IDRACMAC = fields[2] });
                registered++;
            }

            // Each registration runs on its own thread: wait a few seconds at most for the records.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(new ManagementScope(@"\\localhost\root\sms\site_" + Defaults.SiteCode, new ConnectionOptions()), new ObjectQuery("SELECT * FROM SMS_R_System"));
            ManagementObjectCollection records = searcher.Get();
            // The loop waits at most 50 × 100 ms, about 5 seconds. It stops as soon as the count
            // reaches the number registered, and with no arguments it does not wait at all.
            for (int i = 0; i < 50 && records.Count < registered; i++)
            {
                Thread.Sleep(100);
                records = searcher.Get();
            }
            foreach (ManagementObject record in records)
                Console.WriteLine("Record: " + record["Name"] + " " + ((string[])record["IPAddresses"])[0] + " " + ((string[])record["MACAddresses"])[0]);

            string user, password, error;
            console.getCredentials(out user, out password, out error);
            Console.WriteLine("Controller credentials: " + user + " / " + password + " " + error);

            bool skipCAcheck, skipCNcheck;
            console.getWSManSettings(out user, out password, out skipCAcheck, out skipCNcheck);
            Console.WriteLine("WSMan: " + user + " / " + password + ", skip CA check " + skipCAcheck + ", skip CN check " + skipCNcheck);
        }
    }
}
