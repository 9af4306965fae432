/*
 * Exposes the settings through one shared instance. Each getter goes through readValue, which
 * opens and closes the key for that single read and turns a missing key or value into null, while
 * RPSI parses its text into a bool.
 */
using Microsoft.Win32;

namespace utils
{
    /// <summary>
    /// The integration's own settings under HKLM\SOFTWARE\Provisioner, read again at every access.
    /// </summary>
    public class RegistryRef
    {
        private const string SettingsKey = @"SOFTWARE\Provisioner";
        private static readonly RegistryRef S_RegistryRef = new RegistryRef();

        public static RegistryRef getRegistryRef()
        {
            return S_RegistryRef;
        }

        public string SiteServerHostName { get { return readValue("SiteServerHostName"); } }
        public string CIUserID { get { return readValue("CIUserID"); } }
        public string CIDomain { get { return readValue("CIDomain"); } }
        public string CIPassword { get { return readValue("CIPassword"); } }

        // "true" or "false"; a missing or other value is false.
        public bool RPSI
        {
            get
            {
                bool rpsi;
                // TryParse ignores case, so "TRUE" counts as true, while "1" or "yes" give false.
                bool.TryParse(readValue("RPSI"), out rpsi);
                return rpsi;
            }
        }

        private static string readValue(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SettingsKey))
            {
                // Values that are not strings come back through ToString; for example, a DWORD 1
                // reads as "1".
                object value = key == null ? null : key.GetValue(name);
                return value == null ? null : value.ToString();
            }
        }
    }
}
