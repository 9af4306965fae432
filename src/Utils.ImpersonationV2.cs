/*
 * Logs on an account through LogonUser and impersonates it on the calling thread. The context that
 * Impersonate returns is kept until impersonateUserUndo reverts it, so both calls must go through
 * the same instance. Failures record a code that getLastErrorCode reports, and
 * impersonateConsoleAdmin takes its account from the registry settings.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using DLC.ConfigUtility.Common;

namespace utils
{
    /// <summary>
    /// Runs the calling thread as another Windows account: LogonUser, then WindowsIdentity.Impersonate.
    /// </summary>
    public class ImpersonationV2
    {
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_PROVIDER_DEFAULT = 0;
        private const uint ERROR_MOD_NOT_FOUND = 126;

        /// <summary>
        /// This field holds the context between impersonateUser and impersonateUserUndo.
        /// </summary>
        private WindowsImpersonationContext m_context;
        private uint m_lastErrorCode;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string userName, string domain, IntPtr password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        public bool impersonateUser(string user, string domain, SecureString pwd)
        {
            IntPtr token = IntPtr.Zero;
            // The password is copied into an unmanaged Unicode buffer for the native call; the
            // finally block zeroes and frees it on every path.
            IntPtr password = Marshal.SecureStringToGlobalAllocUnicode(pwd);
            try
            {
                if (!LogonUser(user, domain, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out token))
                {
                    // GetLastWin32Error only returns LogonUser's code because the import sets
                    // SetLastError = true.
                    m_lastErrorCode = (uint)Marshal.GetLastWin32Error();
                    Logger.getLogger().Error("ImpersonationV2.impersonateUser(): LogonUser failed with error " + m_lastErrorCode);
                    return false;
                }

                m_context = WindowsIdentity.Impersonate(token);
                return true;
            }
            catch (TypeLoadException e) // no advapi32 on this system, or no LogonUser in it
            {
                // DllNotFoundException and EntryPointNotFoundException both derive from
                // TypeLoadException, so either failure ends up here.
                m_lastErrorCode = ERROR_MOD_NOT_FOUND;
                Logger.getLogger().Error("ImpersonationV2.impersonateUser(): " + e.Message);
                return false;
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(password);
                // The token is only non-zero when LogonUser actually returned one.
                if (token != IntPtr.Zero)
                    CloseHandle(token);
            }
        }

        public bool impersonateConsoleAdmin()
        {
            RegistryRef reg = RegistryRef.getRegistryRef();
            // The account is read from HKLM\SOFTWARE\Provisioner at the moment of the call.
            return impersonateUser(reg.CIUserID, reg.CIDomain, SecureStringHelper.GetSecureString(reg.CIPassword.ToCharArray()));
        }

        public void impersonateUserUndo()
        {
            // A second undo, or an undo without an impersonation, does nothing because the context
            // is cleared.
            if (m_context != null)
            {
                m_context.Undo();
                m_context = null;
            }
        }

        public uint getLastErrorCode()
        {
            return m_lastErrorCode;
        }
    }
}
