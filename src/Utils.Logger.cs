using System.Diagnostics;

namespace utils
{
    /// <summary>
    /// Writes through System.Diagnostics.Trace, so the host program's trace listeners get the lines.
    /// </summary>
    public class Logger
    {
        private static readonly Logger S_Logger = new Logger();

        public static Logger getLogger()
        {
            return S_Logger;
        }

        public void Info(string message)
        {
            Trace.TraceInformation(message);
        }

        public void Error(string message)
        {
            Trace.TraceError(message);
        }
    }
}
