/*
 * Two file-system helpers: a free-space lookup by drive root name, and a directory creator that
 * turns the listed failures of Directory.CreateDirectory into logged errors and a false result.
 */
using Sap.Plc.Common.Utilities.Logger;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Sap.Plc.Common.Utilities.FileAccess
{
    public class FileUtilities
    {
        private static readonly ILogger Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static long GetAvailableDiskSpace(string driveLetterRoot)
        {
            // The name must match RootDirectory.Name exactly, e.g. C:\ on Windows, so C: alone
            // finds nothing. A missing or unready drive gives 0, the same as a full one, and
            // TotalFreeSpace ignores per-user quotas.
            return DriveInfo.GetDrives().Where(d => d.IsReady)
                .Where(drive => drive.RootDirectory.Name == driveLetterRoot)
                .FirstOrDefault()?.TotalFreeSpace ?? 0;
        }

        public static bool CreateDirectory(string path)
        {
            var isDirCreated = false;

            try
            {
                // Also succeeds when the directory already exists, so true means the directory is
                // present, not that it was newly made.
                var result = Directory.CreateDirectory(path);
                if (result != null)
                {
                    isDirCreated = true;
                }
            }
            catch (PathTooLongException ptle)
            {
                // PathTooLongException and DirectoryNotFoundException derive from IOException, so
                // they must be caught before it to keep their own messages.
                Log.Error("The specified path exceeded the defined maximum length", ptle);
            }
            catch (DirectoryNotFoundException dnfe)
            {
                Log.Error("The specified path is invalid", dnfe);
            }
            catch (IOException ioe)
            {
                Log.Error("The directory specified by path is a file or the network is unknown", ioe);
            }
            catch (UnauthorizedAccessException uae)
            {
                Log.Error("The user does not have access to the filepath", uae);
            }
            catch (ArgumentNullException ane)
            {
                // ArgumentNullException must come before ArgumentException for the same reason;
                // exceptions not listed here propagate to the caller.
                Log.Error("The specified path is null", ane);
            }
            catch (ArgumentException ae)
            {
                Log.Error("The specified path contains invalid characters", ae);
            }
            catch (NotSupportedException neo)
            {
                Log.Error("The specified path contains a colon character (:) that is not part of a drive label", neo);
            }

            return isDirCreated;
        }
    }
}
