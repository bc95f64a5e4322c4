/*
 * Loads and saves one settings object of type T as XML in a fixed file, with XmlProcessor doing
 * the conversion. LoadOrCreate reads the file and, when nothing usable comes back, writes the
 * given default and returns it. Load and Save catch every exception and only log a warning, so
 * callers get null or false instead of an exception.
 */
namespace Sap.Plc.Common.Utilities.Settings
{
    using Logger;
    using Xml;
    using System;
    using System.IO;
    using System.Text;
    using Sap.Plc.Common.Utilities.Extensions;
    using System.Reflection;

    public abstract class SettingsProvider<T>
        where T : class
    {
        private readonly string settingsPath;
        private readonly XmlProcessor serializer = new XmlProcessor();
        private readonly ILogger log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected SettingsProvider(string settingsPath)
        {
            this.settingsPath = settingsPath;
        }

        public T LoadOrCreate(T defaultObject)
        {
            if (defaultObject == null)
            {
                throw new ArgumentNullException(nameof(defaultObject));
            }

            var settings = Load();
            if (settings == null)
            {
                // The result of Save is ignored, so the default is returned even when it could not
                // be written.
                Save(defaultObject);
                return defaultObject;
            }

            return settings;
        }

        internal T Load()
        {
            try
            {
                if (File.Exists(settingsPath))
                {
                    return this.serializer.Deserialize<T>(File.ReadAllText(settingsPath));
                }
            }
            catch (Exception e)
            {
                log.Warn("Error loading settings", e);
            }

            // This is reached both when the file is absent and when reading or parsing fails, so
            // LoadOrCreate overwrites an unreadable file with the default.
            return default(T);
        }

        public bool Save(T obj)
        {
            obj.ThrowIfNull(nameof(obj));
            try
            {
                var xml = this.serializer.Serialize(obj);
                FileInfo f = new FileInfo(settingsPath);
                f.Directory?.Create();
                File.WriteAllLines(settingsPath, new[] { xml }, Encoding.UTF8);
                return true;
            }
            catch (Exception e)
            {
                log.Warn("Error writing settings", e);
            }

            return false;
        }
    }
}
