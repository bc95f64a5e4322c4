namespace Sap.Plc.Common.Utilities.Settings
{
    using System.IO;
    using Sap.Plc.Common.Utilities.FileAccess;

    /// <summary>
    /// Provides settings for whole PLC Cockpit
    /// </summary>
    public class UserSettingsProvider : SettingsProvider<UserSettings>
    {
        /// <summary>
        /// Stored in DirectoryConstants.SettingsPath, so every UserSettingsProvider shares this one
        /// file.
        /// </summary>
        private const string UserConfigFileName = "User.config";

        /// <summary>
        /// Gets the user configuration file path.
        /// </summary>
        /// <value>
        /// The user configuration file path.
        /// </value>
        public static string UserConfigFilePath =>
            Path.Combine(DirectoryConstants.SettingsPath,
                UserConfigFileName);

        public UserSettingsProvider() : base(UserConfigFilePath)
        {
        }
    }
}
