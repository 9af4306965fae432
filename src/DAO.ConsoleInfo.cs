using System.Security;

namespace DAO
{
    /// <summary>
    /// What a console integration tells about the console it talks to; SCCMInfo sets the members.
    /// </summary>
    public abstract class ConsoleInfo
    {
        public string HostName { get; set; }
        public string UserName { get; set; }
        public string UserDomain { get; set; }
        public SecureString Pwd { get; set; }
        public bool IsPSInstalledRemotely { get; set; }

        public abstract string GetCurrentConsole();
    }
}
