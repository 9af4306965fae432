namespace DAO
{
    /// <summary>
    /// A console integration as the provisioning server that loads it calls it.
    /// </summary>
    public interface IConsole
    {
        bool registerIDRAC(IDRAC idrac);
        bool registerIDRACForImportServers(IDRAC idrac);
        bool registerIDRAC(IDRAC idrac, bool b);
        ConsoleInfo GetConsoleInfo();
        bool consoleEnabled();
        void getCredentials(out string userName, out string password, out string error);
        void getWSManSettings(out string username, out string password, out bool skipCAcheck, out bool skipCNcheck);
    }
}
