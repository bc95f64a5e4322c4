/*
 * Checks settings handling in three parts. PlcAppConfigProvider reads endpoints and app settings
 * from the test config. HanaDatabaseConnectionSettings and ErpConnectionSettings apply their
 * IsValid rules. UserSettingsProvider saves a user file and loads it, falling back to given
 * defaults. App settings are read in a separate application domain whose config file has a chosen
 * ProxyAuthenticationRequired value swapped in. The user settings tests share one file path and
 * delete or overwrite it first.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using Sap.Plc.Common.Utilities.Settings;
using Sap.Plc.Common.Utilities.Settings.ErpConfiguration;
using Sap.Plc.Common.Utilities.Settings.HanaConfiguration;
using Sap.Plc.Common.Utilities.Xml;
using Xunit;

namespace Sap.Plc.Common.Utilities.Tests
{
    public class AppConfigTests
    {
        private readonly PlcAppConfigProvider provider = new PlcAppConfigProvider();

        [Fact]
        public void ReadsTheApplicationsConfigFile()
        {
            // The config holds exactly one database endpoint.
            var endpoint = Assert.Single(this.provider.GetEndpoints());
            Assert.Equal(("Local", "localhost", 8443), (endpoint.Alias, endpoint.Address, endpoint.Port));
            var erp = this.provider.GetErpEndpoints();
            Assert.Equal(new[] { "ERPA", "ERPB" }, erp.Select(e => e.Alias));
            // The first ERP entry is an RFC type A default connection, and the second is type B.
            Assert.True(erp[0].IsRFCTypeAConnection() && erp[0].DefaultConnection);
            Assert.True(erp[1].IsRFCTypeBConnection());
            // The four fields are: updater source path, change-password link flag, proxy
            // authentication required, and proxy enabled. The config value "true" gives True for
            // the third field.
            Assert.Equal("https://localhost/updates|False|True|False", ReadAppSettings("true"));
        }

        [Fact]
        public void IsProxyAuthRequiredIsFalseWhenBlankAndThrowsWhenUnparsable()
        {
            // A blank value reads as False, while "yes" cannot be parsed and surfaces as
            // ConfigurationErrorsException.
            Assert.Equal("https://localhost/updates|False|False|False", ReadAppSettings(" "));
            Assert.Throws<ConfigurationErrorsException>(() => ReadAppSettings("yes"));
        }

        /// <summary>
        /// Reads the app settings in an application domain of its own, whose config file is the
        /// test's own with the given ProxyAuthenticationRequired value: under Mono, a call of
        /// System.Web's HttpUtility swaps the config system of its domain, and appSettings read
        /// empty there afterwards.
        /// </summary>
        private static string ReadAppSettings(string proxyAuthenticationRequired)
        {
            var file = Path.GetTempFileName();
            var config = File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            // The replacement must match the attribute text in the test config exactly; otherwise
            // the copy keeps the value "true".
            File.WriteAllText(file, config.Replace("\"ProxyAuthenticationRequired\" value=\"true\"", $"\"ProxyAuthenticationRequired\" value=\"{proxyAuthenticationRequired}\""));
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = file };
            var domain = AppDomain.CreateDomain("config", null, setup);
            try
            {
                var type = typeof(AppSettingsReader);
                // The reader is created inside the new domain and returned as a proxy, so Read
                // runs there and only its string crosses back.
                return ((AppSettingsReader)domain.CreateInstanceAndUnwrap(type.Assembly.FullName, type.FullName)).Read();
            }
            finally
            {
                // The domain is unloaded before its config file is deleted.
                AppDomain.Unload(domain);
                File.Delete(file);
            }
        }

        /// <summary>
        /// Deriving from MarshalByRefObject lets calls cross into the other domain through a proxy.
        /// </summary>
        public class AppSettingsReader : MarshalByRefObject
        {
            public string Read()
            {
                var provider = new PlcAppConfigProvider();
                // The four values are joined with "|" into one string.
                return string.Join("|", provider.GetAutoUpdaterSourcePath(), provider.ShowChangePasswordHyperlink(), provider.IsProxyAuthRequired(), provider.GetProxySetting().Enabled);
            }
        }

        [Fact]
        public void EndpointChecksAliasAddressAndPort()
        {
            // Each endpoint is wrapped in a settings object so IsValid checks it.
            bool Valid(string alias, string address, int port) =>
                new HanaDatabaseConnectionSettings { ConnectionEntities = { new HanaDatabaseEndpoint(alias, address, port) } }.IsValid();

            // Aliases of up to 20 characters and ports 1 to 65535 pass. A 21-character alias, a
            // blank alias or address, and ports 0 or 65536 fail.
            Assert.True(Valid(new string('a', 20), "host", 1));
            Assert.True(Valid("a", "host", 65535));
            Assert.False(Valid(new string('a', 21), "host", 443));
            Assert.False(Valid(" ", "host", 443));
            Assert.False(Valid("a", " ", 443));
            Assert.False(Valid("a", "host", 0));
            Assert.False(Valid("a", "host", 65536));
            // Database settings with no endpoint are invalid, whereas an empty ERP list is valid.
            Assert.False(new HanaDatabaseConnectionSettings().IsValid());
        }

        [Fact]
        public void ErpConnectionChecksTypeFieldsAliasesAndDefaults()
        {
            // Type A leaves ConnectionType unset and needs Host and Instance. Type B sets "b" with
            // MsHost, MsServ and Group. Both types carry Client and ErpSystem.
            ErpConnectionSetting TypeA(string alias, bool isDefault = false) =>
                new ErpConnectionSetting { Alias = alias, Client = "100", ErpSystem = "ER1", Host = "erp", Instance = "00", DefaultConnection = isDefault };
            ErpConnectionSetting TypeB(string alias) =>
                new ErpConnectionSetting { Alias = alias, Client = "100", ErpSystem = "ER2", ConnectionType = "b", MsHost = "ms", MsServ = "3600", Group = "PUBLIC" };
            bool Valid(params ErpConnectionSetting[] settings) =>
                new ErpConnectionSettings { ConnectionEntities = settings.ToList() }.IsValid();

            Assert.True(Valid(TypeA("A", true), TypeB("B")));
            Assert.True(Valid());
            var noHost = TypeA("A");
            noHost.Host = " ";
            Assert.False(Valid(noHost));
            var noGroup = TypeB("B");
            noGroup.Group = null;
            Assert.False(Valid(noGroup));
            var otherType = TypeA("A");
            // A ConnectionType of "C" is rejected.
            otherType.ConnectionType = "C";
            Assert.False(Valid(otherType));
            var noClient = TypeA("A");
            noClient.Client = "";
            Assert.False(Valid(noClient));
            Assert.False(Valid(TypeA(new string('a', 21))));
            // Two entries may not share an alias even across types, and two defaults also fail.
            Assert.False(Valid(TypeA("A"), TypeB("A")));
            Assert.False(Valid(TypeA("A", true), TypeA("B", true)));
        }
    }

    public class UserSettingsTests
    {
        /// <summary>
        /// The tests check by reference whether this defaults instance is returned.
        /// </summary>
        private readonly UserSettings defaults = new UserSettings { LoginLanguage = "en", SystemAlias = "Local" };

        [Fact]
        public void LoadOrCreateSavesTheDefaultThenReadsTheSavedSettings()
        {
            // Deleting the file forces the create path, which returns the defaults instance itself
            // and writes the file.
            File.Delete(UserSettingsProvider.UserConfigFilePath);
            var provider = new UserSettingsProvider();

            Assert.Same(this.defaults, provider.LoadOrCreate(this.defaults));
            Assert.True(File.Exists(UserSettingsProvider.UserConfigFilePath));
            Assert.True(provider.Save(new UserSettings { LoginLanguage = "de", SystemAlias = "Other" }));

            // A fresh provider reads what Save wrote, so the values persist through the file.
            var loaded = new UserSettingsProvider().LoadOrCreate(this.defaults);
            Assert.Equal(("de", "Other"), (loaded.LoginLanguage, loaded.SystemAlias));
        }

        [Fact]
        public void AnUnreadableFileGivesTheDefault()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(UserSettingsProvider.UserConfigFilePath));
            File.WriteAllText(UserSettingsProvider.UserConfigFilePath, "<UserSettings><broken");

            // Malformed XML falls back to the same defaults instance, even though XmlProcessor
            // throws on that text.
            Assert.Same(this.defaults, new UserSettingsProvider().LoadOrCreate(this.defaults));
            Assert.ThrowsAny<Exception>(() => new XmlProcessor().Deserialize<UserSettings>("<UserSettings><broken"));
        }
    }
}
