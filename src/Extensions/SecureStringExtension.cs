/*
 * Helpers that test a SecureString for null or zero length and copy its characters into an
 * ordinary managed string.
 */
using Sap.Plc.Common.Utilities.Logger;
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;

namespace Sap.Plc.Common.Utilities.Extensions
{
    public static class SecureStringExtension
    {
        private static readonly ILogger log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public static bool IsNullOrZeroLength(this SecureString source)
        {
            if (source == null || source.Length == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The returned string is a normal managed string that stays in memory until collected;
        /// only the unmanaged copy is wiped.
        /// </summary>
        public static string ToUnsecureUnicode(this SecureString source)
        {
            IntPtr ptr = IntPtr.Zero;
            try
            {
                ptr = Marshal.SecureStringToGlobalAllocUnicode(source);
                return Marshal.PtrToStringUni(ptr);
            }
            finally
            {
                // Zeroes the unmanaged buffer before freeing it, even when PtrToStringUni throws.
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }
    }
}
