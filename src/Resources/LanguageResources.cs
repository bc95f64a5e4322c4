using System;
using System.IO;
using System.Reflection;

using Sap.Plc.Common.Utilities.Logger;

namespace Sap.Plc.Common.Utilities.Resources
{
    public class LanguageResources
    {
        private static readonly ILogger log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Finds every subdirectory of the application folder that holds the satellite assembly of
        /// T, and treats the directory name as a culture name, e.g. "de\\MyApp.resources.dll"
        /// yields de.
        /// </summary>
        public static System.Collections.Generic.List<System.Globalization.CultureInfo> GetInstalledCultures<T>()
        {
            var resourcesFileName =
                $"{Assembly.GetAssembly(typeof(T)).GetName().Name}.resources.dll";
            var directories =
                Directory.GetDirectories(AppDomain.CurrentDomain.BaseDirectory, "*", SearchOption.AllDirectories);
            var result = new System.Collections.Generic.List<System.Globalization.CultureInfo>();
            foreach (var directory in directories)
            try
            {
                var langDirInfo = new DirectoryInfo(directory);
                var fileInfo = langDirInfo.GetFiles(resourcesFileName);
                if (fileInfo.Length == 0)
                {
                    continue;
                }

                // Throws CultureNotFoundException, an ArgumentException, when the folder name is
                // not a culture; that folder is logged and skipped.
                var culture = System.Globalization.CultureInfo.GetCultureInfo(langDirInfo.Name);
                result.Add(culture);
                log.Info($"Resource file for culture info '{langDirInfo.Name}' found.");
            }
            catch (ArgumentException ex)
            {
                log.Error("Error loading language resource.", ex);
            }

            return result;
        }
    }
}
