/*
 * Holds the keys of the appSettings entries that PlcAppConfigProvider reads for proxy
 * authentication and the password link.
 */
namespace Sap.Plc.Common.Utilities.Settings
{
    internal class SettingConstants
    {
        public const string ApplicationSettingRequiresAuthentication = "ProxyAuthenticationRequired";
        public const string ApplicationSettingShowPasswordLink = "showPasswordLink";
    }
}
