using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;

using log4net;
using log4net.Appender;
using log4net.Config;

using Sap.Plc.Common.Utilities.Extensions;
using Sap.Plc.Common.Utilities.FileAccess;

namespace Sap.Plc.Common.Utilities.Logger
{
    /// <summary>
    /// Entry point for logging: stores component data in the log4net global context, loads the
    /// configuration and swaps the default appender for a header-writing one.
    /// </summary>
    public static class LogManager
    {
        /// <summary>
        ///     PLC specific path to logging output directory (static).
        /// </summary>
        public const string ContextKeyLogPath = "PlcLogPath";

        /// <summary>
        ///     The name of the PLC component including file extension.
        /// </summary>
        public const string ContextKeyComponent = "Component";

        /// <summary>
        ///     The version of the PLC component.
        /// </summary>
        public const string ContextKeyComponentVersion = "ComponentVersion";

        /// <summary>
        ///     The version of the component.
        /// </summary>
        public const string ContextKeyFileVersion = "FileVersion";

        /// <summary>
        ///     The process id of the current logging instance.
        /// </summary>
        public const string ContextKeyProcessId = "ProcessId";

        public const string DefaultAppenderName = "DefaultFileAppender";

        /// <summary>
        ///     It uses the type info to load the logger.
        /// </summary>
        /// <param name="type">
        ///     The Type.
        /// </param>
        /// <returns>
        ///     The logger.
        /// </returns>
        public static ILogger GetLogger(Type type)
        {
            type.ThrowIfNull(nameof(type));
            return new Log4NetWrapper(type);
        }

        /// <summary>
        ///     Used to shutdown logger and release resources.
        /// </summary>
        public static void Shutdown()
        {
            log4net.LogManager.Shutdown();
        }

        /// <summary>
        ///     Initializes the logger with a config file.
        ///     Initialize after explicitly loading log4net config file.
        ///     If only the current assembly location is used as parameter fileVersion and componentVersion cannot be found.
        /// </summary>
        /// <param name="assemblyLocation">Location of the assembly that uses the logger. Needs to refer to an existing file.
        /// The product name and the version are from the file version info. </param>
        public static void InitializeLogger(string assemblyLocation)
        {
            assemblyLocation.ThrowIfNullOrWhiteSpace(nameof(assemblyLocation));

            string productName = null;
            string productVersion = null;
            string fileVersion = null;
            // A missing file is not an error; its path then serves as product name and the calling
            // assembly version is used.
            if (File.Exists(assemblyLocation))
            {
                var fileInfo = FileVersionInfo.GetVersionInfo(assemblyLocation);
                productName = string.IsNullOrEmpty(fileInfo.FileDescription)
                    ? Path.GetFileNameWithoutExtension(assemblyLocation)
                    : fileInfo.FileDescription;
                productVersion = fileInfo.ProductVersion;
                fileVersion = fileInfo.FileVersion;
            }

            productName = productName ?? assemblyLocation;
            // GetCallingAssembly is evaluated here, so the version comes from the assembly that
            // called this method.
            productVersion = string.IsNullOrEmpty(productVersion)
                ? Assembly.GetCallingAssembly().GetName().Version.ToString()
                : productVersion;
            fileVersion = string.IsNullOrEmpty(fileVersion)
                ? Assembly.GetCallingAssembly().GetName().Version.ToString()
                : fileVersion;

            InitializeLogger(productName, productVersion, fileVersion, DirectoryConstants.LoggingPath);
        }

        /// <summary>
        ///     Initializes the logger with a config file and for at least one component.
        /// </summary>
        /// <param name="componentName">Name of the component that uses the logger. Needs to be filesystem conform.</param>
        /// <param name="componentVersion">Version of the component.</param>
        /// <param name="fileVersion">Version of the Assembly.</param>
        /// <param name="plcLogPath">The path to the PLC log directory. The log directory is the root for all logs.</param>
        internal static void InitializeLogger(string componentName, string componentVersion, string fileVersion, string plcLogPath)
        {
            componentName.ThrowIfNullOrWhiteSpace(nameof(componentName));
            // Component name and versions must be file-name conform because they may appear in log
            // file paths through the context properties.
            if (PathUtility.HasInvalidCharacter(componentName))
            {
                throw new ArgumentException("Not a valid file name.\r\nParameter name " + nameof(componentName) + ".");
            }

            if (PathUtility.HasInvalidCharacter(componentVersion))
            {
                throw new ArgumentException("Not a valid file name.\r\nParameter name " + nameof(componentVersion) + ".");
            }

            if (PathUtility.HasInvalidCharacter(fileVersion))
            {
                throw new ArgumentException("Not a valid file name.\r\nParameter name " + nameof(fileVersion) + ".");
            }

            // Properties are set before the configuration is read so patterns in the config can
            // resolve them.
            GlobalContext.Properties[ContextKeyLogPath] = plcLogPath;
            GlobalContext.Properties[ContextKeyComponent] = componentName;
            GlobalContext.Properties[ContextKeyComponentVersion] = componentVersion;
            GlobalContext.Properties[ContextKeyFileVersion] = fileVersion;
            GlobalContext.Properties[ContextKeyProcessId] = Process.GetCurrentProcess().Id;

            // The config path comes from AppDomain data key logConfigPath; a missing path or file
            // throws.
            var configFilePath = AppDomain.CurrentDomain.GetData("logConfigPath") as string;
            if (File.Exists(configFilePath))
            {
                XmlConfigurator.ConfigureAndWatch(new FileInfo(configFilePath));
            }
            else
            {
                throw new FileNotFoundException($"The config file does not exists under path {configFilePath}.");
            }

            // Runs after configuration, so the appender replaced is the one the config created
            // under DefaultAppenderName.
            ReplaceDefaultAppender();
        }

        private static void ReplaceDefaultAppender()
        {
            // Without a root logger or without a rolling default appender, logging stays as
            // configured.
            if (!(((log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository())?.Root is log4net.Repository.Hierarchy.RootLogger rootLogger))
            {
                return;
            }

            if (!(rootLogger.GetAppender(DefaultAppenderName) is RollingFileAppender rootDefaultAppender))
            {
                return;
            }

            var headerFileAppender = new HeaderFileAppender();

            if (headerFileAppender.TryConfigureFrom(rootDefaultAppender))
            {
                // The old appender is closed and removed only after the replacement activated, so
                // a failed copy keeps logging running.
                rootDefaultAppender.Close();
                rootLogger.RemoveAppender(rootDefaultAppender);
                rootLogger.AddAppender(headerFileAppender);
            }
        }
    }
}
