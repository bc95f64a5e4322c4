/*
 * Computes the application's folder locations once, when the class is first used. Settings sit
 * under the roaming application-data folder, while logs, images, updater, client, add-in,
 * analytics and temp folders sit under the local application-data folder. Nothing here creates
 * these directories; callers must create them before writing into them.
 */
using System;
using System.IO;

namespace Sap.Plc.Common.Utilities.FileAccess
{
    public static class DirectoryConstants
    {
        private const string CompanyFolder = "SAP";

        private const string ProductFolder = "Product Lifecycle Costing";

        private const string SettingsFolder = "Settings";

        private const string LogFolder = "LogFiles";

        private const string AutoUpdaterFolder = "AutoUpdater";

        private const string BusinessClientFolder = "BusinessClient";

        private const string AddInsFolder = "AddIns";

        private const string TempFolder = "Temp";

        private const string ImageFolder = "Images";

        private const string AnalyticsIntegrationFolder = "AnalyticsIntegration";

        /// <summary>
        /// Resolved for the current user at type initialization, so a later change to the
        /// environment is not picked up.
        /// </summary>
        private static readonly string LocalAppDataPath =
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        private static readonly string RoamingAppDataPath =
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        /// <summary>
        /// Root for every local folder below: local application data, then the company folder, then
        /// the product folder.
        /// </summary>
        public static readonly string ProductPath = Path.Combine(LocalAppDataPath, CompanyFolder, ProductFolder);

        public static readonly string ProductRoamingPath =
            Path.Combine(RoamingAppDataPath, CompanyFolder, ProductFolder);

        public static readonly string LoggingPath = Path.Combine(ProductPath, LogFolder);

        /// <summary>
        /// The only path built on the roaming root.
        /// </summary>
        public static readonly string SettingsPath = Path.Combine(ProductRoamingPath, SettingsFolder);

        public static readonly string ImagesPath = Path.Combine(ProductPath, ImageFolder);

        public static readonly string AnalyticsIntegrationPath = Path.Combine(ProductPath, AnalyticsIntegrationFolder);

        public static readonly string AutoUpdaterPath = Path.Combine(ProductPath, AutoUpdaterFolder);

        public static readonly string BusinessClientPath = Path.Combine(ProductPath, BusinessClientFolder);

        public static readonly string AddInsPath = Path.Combine(ProductPath, AddInsFolder);

        public static readonly string TempPath = Path.Combine(ProductPath, TempFolder);

        /// <summary>
        /// Returns a random name inside TempPath without creating the file or the Temp folder
        /// itself.
        /// </summary>
        public static string GetTempFileName()
        {
            return Path.Combine(TempPath, Path.GetRandomFileName());
        }
    }
}
