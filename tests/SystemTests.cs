/*
 * Checks the platform helpers against the real machine. WindowsRegistryAccessor writes under the
 * current user's Classes key and reads through the classes root. DirectoryConstants and
 * FileUtilities supply folders, temp names and disk space. LanguageResources finds the culture
 * folders holding the satellite assembly. The registry test uses a random key and removes it in
 * finally.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Sap.Plc.Common.Utilities.FileAccess;
using Sap.Plc.Common.Utilities.RegistryAccess;
using Sap.Plc.Common.Utilities.Resources;
using Xunit;

namespace Sap.Plc.Common.Utilities.Tests
{
    public class SystemTests
    {
        [Fact]
        public void RegistersTheLinkProtocolUnderTheCurrentUserAndReadsTheClassesRoot()
        {
            var accessor = new WindowsRegistryAccessor();
            // The random suffix keeps each run's key apart from existing entries.
            var key = "plc-test-" + Guid.NewGuid().ToString("N");
            try
            {
                // The segments form SOFTWARE\Classes\key under the current user, as the direct
                // read below confirms.
                Assert.True(accessor.SetCurrentUserValue(WindowsRegistryAccessor.DefaultValueName, "URL:plc", WindowsRegistryAccessor.KeySoftware, WindowsRegistryAccessor.KeyClasses, key));
                Assert.True(accessor.SetCurrentUserValue(WindowsRegistryAccessor.ValueNameUrlProtocol, "", WindowsRegistryAccessor.KeySoftware, WindowsRegistryAccessor.KeyClasses, key));
                using (var written = Registry.CurrentUser.OpenSubKey($@"SOFTWARE\Classes\{key}"))
                {
                    Assert.Equal("URL:plc", written.GetValue(""));
                    Assert.Equal("", written.GetValue("URL Protocol"));
                }

                // The command is written directly, so that only the read goes through the
                // accessor.
                using (var command = Registry.ClassesRoot.CreateSubKey($@"{key}\shell\open\command"))
                {
                    command.SetValue("", "app.exe \"%1\"");
                }

                var path = new[] { key, WindowsRegistryAccessor.KeyShell, WindowsRegistryAccessor.KeyOpen, WindowsRegistryAccessor.KeyCommand };
                Assert.True(accessor.GetClassesRootValue<string>(WindowsRegistryAccessor.DefaultValueName, out var text, path));
                Assert.Equal("app.exe \"%1\"", text);
                // Asking for an int where a string is stored gives false and the default 0.
                Assert.False(accessor.GetClassesRootValue<int>(WindowsRegistryAccessor.DefaultValueName, out var number, path));
                Assert.Equal(0, number);
                // A missing subkey also gives false.
                Assert.False(accessor.GetClassesRootValue<string>(WindowsRegistryAccessor.DefaultValueName, out _, key, "missing"));
            }
            finally
            {
                // Passing false means a key that is already gone does not throw.
                Registry.CurrentUser.DeleteSubKeyTree($@"SOFTWARE\Classes\{key}", false);
                Registry.ClassesRoot.DeleteSubKeyTree(key, false);
            }
        }

        [Fact]
        public void CreatesFoldersAndTempFileNamesUnderTheProductPath()
        {
            // Both folders sit under a fixed folder in local application data.
            var product = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SAP", "Product Lifecycle Costing");
            Assert.Equal(Path.Combine(product, "LogFiles"), DirectoryConstants.LoggingPath);
            Assert.Equal(Path.Combine(product, "Temp"), DirectoryConstants.TempPath);
            var temp = DirectoryConstants.GetTempFileName();
            Assert.Equal(DirectoryConstants.TempPath, Path.GetDirectoryName(temp));
            // Each call yields a new name inside TempPath.
            Assert.NotEqual(temp, DirectoryConstants.GetTempFileName());

            Assert.True(FileUtilities.CreateDirectory(DirectoryConstants.TempPath));
            Assert.True(Directory.Exists(DirectoryConstants.TempPath));
            File.WriteAllText(temp, "");
            // A folder under an existing file, or a name containing NUL, gives false.
            Assert.False(FileUtilities.CreateDirectory(Path.Combine(temp, "sub")));
            Assert.False(FileUtilities.CreateDirectory("bad\0name"));
            File.Delete(temp);

            Assert.True(FileUtilities.GetAvailableDiskSpace(Path.GetPathRoot(temp)) > 0);
            // An unknown root reports 0 free space.
            Assert.Equal(0, FileUtilities.GetAvailableDiskSpace("no such root"));
        }

        [Fact]
        public void FindsTheCultureFoldersThatHoldTheSatelliteAssembly()
        {
            var resources = typeof(SystemTests).Assembly.GetName().Name + ".resources.dll";
            // "no-culture-name" holds the file but is no culture name, and "es" is created without
            // the file.
            foreach (var folder in new[] { "de", "fr-FR", "no-culture-name" })
            {
                var directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cultures", folder);
                Directory.CreateDirectory(directory);
                File.WriteAllText(Path.Combine(directory, resources), "");
            }

            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cultures", "es"));

            // Of the four folders, only de and fr-FR both name a culture and hold the assembly.
            // The names are sorted so the comparison is stable.
            var cultures = LanguageResources.GetInstalledCultures<SystemTests>().Select(c => c.Name).OrderBy(n => n);
            Assert.Equal(new[] { "de", "fr-FR" }, cultures);
        }
    }
}
