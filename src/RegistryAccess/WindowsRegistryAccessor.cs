using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;

using Microsoft.Win32;

using Sap.Plc.Common.Utilities.Logger;

namespace Sap.Plc.Common.Utilities.RegistryAccess
{
    /// <summary>
    /// Reads and writes registry values by full key path, returning false instead of throwing for
    /// the expected access and argument failures.
    /// </summary>
    public class WindowsRegistryAccessor
    {
        public const string KeySoftware = "SOFTWARE";
        public const string KeyClasses = "Classes";
        public const string KeyPlc = "plc";
        public const string KeyDefaultIcon = "defaultIcon";
        public const string KeyShell = "shell";
        public const string KeyOpen = "open";
        public const string KeyCommand = "command";

        /// <summary>
        /// The empty value name addresses the unnamed default value of a key.
        /// </summary>
        public const string DefaultValueName = "";
        public const string ValueNameUrlProtocol = "URL Protocol";

        private static readonly ILogger Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public bool SetCurrentUserValue(string valueName, object value, params string[] subKeys)
        {
            return this.SetValue(valueName, value, Registry.CurrentUser.Name, subKeys);
        }

        private bool SetValue(string valueName, object value, string baseKeyName, params string[] subKeys)
        {
            try
            {
                // The root name and sub keys are joined with backslashes, e.g.
                // HKEY_CURRENT_USER\\SOFTWARE\\Classes\\plc; Registry.SetValue creates missing
                // keys.
                Registry.SetValue(string.Join("\\", new[] { baseKeyName }.Concat(subKeys)), valueName, value);
            }
            catch (Exception ex) when (ex is ArgumentNullException || ex is ArgumentException ||
                                       ex is UnauthorizedAccessException || ex is SecurityException)
            {
                Log.Error("Exception while writing to the windows registry", ex);
                return false;
            }

            return true;
        }

        public bool GetClassesRootValue<T>(string valueName, out T value, params string[] subKeys)
        {
            return TryGetValue(valueName, out value, Registry.ClassesRoot.Name, subKeys);
        }

        private bool TryGetValue<T>(string valueName, out T value, string baseKeyName, params string[] subKeys)
        {
            try
            {
                var result = Registry.GetValue(string.Join("\\", new[] { baseKeyName }.Concat(subKeys)), valueName, null);
                // A missing key or value gives null, and a value of another type also fails this
                // check; both return false with default(T).
                if (!(result is T))
                {
                    value = default(T);
                    return false;
                }

                value = (T)result;
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is SecurityException)
            {
                Log.Error("Exception while reading from the windows registry", ex);
                value = default(T);
                return false;
            }
        }
    }
}
