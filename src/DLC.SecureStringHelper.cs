/*
 * Copies a character array into a new SecureString one character at a time and makes it read-only,
 * so any later AppendChar call on it throws.
 */
using System.Security;

namespace DLC.ConfigUtility.Common
{
    public static class SecureStringHelper
    {
        /// <summary>
        /// A read-only SecureString holding the given characters.
        /// </summary>
        public static SecureString GetSecureString(char[] chars)
        {
            SecureString secure = new SecureString();
            foreach (char c in chars)
                secure.AppendChar(c);
            secure.MakeReadOnly();
            return secure;
        }
    }
}
