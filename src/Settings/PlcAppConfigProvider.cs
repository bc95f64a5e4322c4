/*
 * Reads application settings and custom XML sections from the running application's configuration
 * file. RetrieveConfig loads the file with DTDs prohibited, finds the section named by the target
 * type's XmlRoot attribute, deserializes it with XmlSerializer and requires it to pass IsValid.
 * GetEndpoints treats a missing HANA section as an error, while GetErpEndpoints returns an empty
 * list when the ERP section is missing. The remaining methods each read a single appSettings value
 * and apply their own default.
 */
using System.Configuration;
using System.Net.Configuration;
using System.Xml.Serialization;

namespace Sap.Plc.Common.Utilities.Settings
{
    using System;
    using System.Reflection;
    using System.Xml;
    using Xml;
    using Communication.Net;
    using System.Collections.Generic;
    using HanaConfiguration;
    using ErpConfiguration;
    using System.Collections.ObjectModel;
    using Sap.Plc.Common.Utilities.Logger;
    using System.Linq;

    public class PlcAppConfigProvider
    {
        private static readonly ILogger Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// GetAutoUpdaterSourcePath looks up this key in appSettings; the field is internal and not
        /// readonly, so code inside the assembly can change it.
        /// </summary>
        internal string ApplicationSettingUpdatesPath = "UpdatesPath";

        public string GetAutoUpdaterSourcePath()
        {
            var url = ConfigurationManager.AppSettings[ApplicationSettingUpdatesPath];
            // A missing entry is only logged at info level, and null is returned to the caller.
            if (string.IsNullOrEmpty(url))
            {
                Log.Info("Unable to read 'UpdatesPath' configuration entry");
            }

            return url;
        }

        public IReadOnlyList<HanaDatabaseEndpoint> GetEndpoints()
        {
            var instanceConfig = RetrieveConfig<HanaDatabaseConnectionSettings>();
            if (instanceConfig?.ConnectionEntities != null)
            {
                return new ReadOnlyCollection<HanaDatabaseEndpoint>(instanceConfig.ConnectionEntities);
            }

            throw LogAndGetException("Configuration of hana database endpoint does not exist in '" + AppDomain.CurrentDomain.SetupInformation.ConfigurationFile + "'");
        }

        public IReadOnlyList<ErpConnectionSetting> GetErpEndpoints()
        {
            var instanceConfig = RetrieveConfig<ErpConnectionSettings>();
            if (instanceConfig?.ConnectionEntities != null)
            {
                return new ReadOnlyCollection<ErpConnectionSetting>(instanceConfig.ConnectionEntities);
            }

            return new ReadOnlyCollection<ErpConnectionSetting>(new List<ErpConnectionSetting>());
        }

        private T RetrieveConfig<T>() where T : class, IValidatable
        {
            XmlRootAttribute rootAttribute;
            T settings;
            try
            {
                using (XmlTextReader reader = new XmlTextReader(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile))
                {
                    reader.DtdProcessing = DtdProcessing.Prohibit;
                    var xmlDocument = new XmlDocument();
                    xmlDocument.Load(reader);
                    var documentElement = xmlDocument.DocumentElement;
                    // The element name comes from the type's own XmlRoot attribute. Single throws
                    // if the type lacks one, and the catch below reports that exception as a parse
                    // failure.
                    rootAttribute = typeof(T).GetCustomAttributes(typeof(XmlRootAttribute), false)
                        .Cast<XmlRootAttribute>()
                        .Single();
                    // The leading // searches the whole document, so the section may sit at any
                    // depth; if several elements match, the first in document order is used.
                    var node = documentElement?.SelectSingleNode("//" + rootAttribute.ElementName);
                    if (node == null)
                    {
                        // Returning from inside the using block still disposes the reader, and the
                        // null result skips validation.
                        return null;
                    }

                    settings = ConvertNode<T>(node);
                }
            }
            catch (Exception ex)
            {
                // Every failure inside the try, from file access to deserialization, becomes a
                // ConfigurationErrorsException; the inner message is appended directly, with no
                // separator.
                throw LogAndGetException("Unable to parse configuration file." + ex.Message);
            }

            // Validation runs outside the try, so its exception is not rewrapped as a parse error.
            if (!settings.IsValid())
            {
                throw LogAndGetException($"Configuration of {rootAttribute} not valid in '{AppDomain.CurrentDomain.SetupInformation.ConfigurationFile}'");
            }

            return settings;
        }

        private ConfigurationErrorsException LogAndGetException(string message)
        {
            Log.Error(message);
            return new ConfigurationErrorsException(message);
        }

        private static T ConvertNode<T>(XmlNode node) where T : class
        {
            using (XmlNodeReader reader = new XmlNodeReader(node))
            {
                XmlSerializer ser = new XmlSerializer(typeof(T));
                return ser.Deserialize(reader) as T;
            }
        }

        public bool ShowChangePasswordHyperlink()
        {
            // A missing or non-boolean value leaves the link shown.
            if (!bool.TryParse(ConfigurationManager.AppSettings[SettingConstants.ApplicationSettingShowPasswordLink], out var showPassword))
            {
                showPassword = true;
            }

            return showPassword;
        }

        public DefaultProxySection GetProxySetting()
        {
            return ConfigurationManager.GetSection("system.net/defaultProxy") as DefaultProxySection;
        }

        public bool IsProxyAuthRequired()
        {
            string proxyAuthRequiredString = ConfigurationManager.AppSettings[SettingConstants.ApplicationSettingRequiresAuthentication];
            // A blank or missing value means no proxy authentication is needed. Any other value
            // must parse as a boolean, such as "True" or "false", or an exception is thrown.
            if (string.IsNullOrWhiteSpace(proxyAuthRequiredString))
            {
                return false;
            }

            if (!bool.TryParse(proxyAuthRequiredString, out var isProxyAuthenticationRequired))
            {
                throw new ConfigurationErrorsException();
            }

            return isProxyAuthenticationRequired;
        }
    }
}
