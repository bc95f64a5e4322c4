namespace Sap.Plc.Common.Utilities.Settings
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Encapsulates the user settings file.
    /// </summary>
    [DataContract(Name = "UserSettings", Namespace = "")]
    public class UserSettings
    {
        /// <summary>
        /// This value represents the login language.
        /// </summary>
        [DataMember(Order = 0, Name = "LoginLanguage")]
        public string LoginLanguage { get; set; }

        /// <summary>
        /// This value represents the alias of the selected system.
        /// </summary>
        [DataMember(Order = 1, Name = "SystemAlias")]
        public string SystemAlias { get; set; }
    }
}
