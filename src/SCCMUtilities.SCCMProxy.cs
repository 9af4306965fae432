/*
 * Connects to \\siteServer\root\sms\site_<siteCode> with the given account, encrypted packets and
 * impersonation. It then fills a new SMS_R_System instance from the name and address arrays and
 * writes it with Put. Any exception along the way becomes a false result with its message.
 */
using System;
using System.Management;
using System.Security;

namespace sccmutilities
{
    public class SCCMProxy
    {
        /// <summary>
        /// Puts a discovery record (an SMS_R_System instance) into the site's WMI namespace on the
        /// site server; false, with the reason in message, when that fails.
        /// </summary>
        public static bool CreateNewDDR(string name, string siteServer, string user, SecureString password, string[] ip, string[] subnet, string[] mac, string siteCode, string[] osNames, out string message)
        {
            // On success the message stays empty rather than null.
            message = string.Empty;
            try
            {
                ConnectionOptions conOptions = new ConnectionOptions();
                conOptions.Username = user;
                conOptions.SecurePassword = password;
                conOptions.Authentication = AuthenticationLevel.PacketPrivacy;
                conOptions.Impersonation = ImpersonationLevel.Impersonate;

                // For example, "siteserver" and "R01" give \\siteserver\root\sms\site_R01, the
                // namespace the tests query.
                ManagementScope scope = new ManagementScope(@"\\" + siteServer + @"\root\sms\site_" + siteCode, conOptions);
                // Connecting explicitly makes a bad path or login fail here, inside the try,
                // before any instance is built.
                scope.Connect();

                ManagementObject record = new ManagementClass(scope, new ManagementPath("SMS_R_System"), null).CreateInstance();
                record["Name"] = name;
                record["IPAddresses"] = ip;
                record["IPSubnets"] = subnet;
                record["MACAddresses"] = mac;
                record["OperatingSystemNameandVersion"] = osNames;
                record.Put();
                return true;
            }
            catch (Exception e)
            {
                message = e.Message;
                return false;
            }
        }
    }
}
