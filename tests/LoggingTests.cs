/*
 * Checks logging end to end: messages from LogManager's logger reach the log file after its header
 * and start line. A HeaderFileAppender opened on one thread can be written from another. The info
 * history replays the last 500 info messages as warnings. Tests using the shared logger initialize
 * it once under a lock and write to one file. Each therefore finds its own lines by a unique
 * marker or by the last history heading.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Sap.Plc.Common.Utilities.FileAccess;
using Sap.Plc.Common.Utilities.Logger;
using Xunit;

namespace Sap.Plc.Common.Utilities.Tests
{
    public class LoggingTests
    {
        private static readonly object InitLock = new object();
        private static string logFile;

        /// <summary>
        /// Logging is global to the process, so it is initialized once, with the shipped
        /// configuration, as a program does at its start.
        /// </summary>
        private static string InitializeLogging()
        {
            lock (InitLock)
            {
                // logFile doubles as the done flag, so initialization runs once even if tests call
                // this concurrently.
                if (logFile == null)
                {
                    // The config path is set in the domain data before InitializeLogger runs.
                    AppDomain.CurrentDomain.SetData("logConfigPath", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log4net.config"));
                    var location = typeof(LoggingTests).Assembly.Location;
                    LogManager.InitializeLogger(location);
                    logFile = Path.Combine(DirectoryConstants.LoggingPath, Path.GetFileNameWithoutExtension(location) + ".log");
                }

                return logFile;
            }
        }

        private static string[] ReadLog(string file)
        {
            // FileShare.ReadWrite allows reading while the logger may still hold the file open.
            using (var stream = new FileStream(file, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                // Empty entries are kept, so indexes match physical lines.
                return reader.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            }
        }

        [Fact]
        public void MessagesReachTheLogFileAfterItsHeaderAndStartLine()
        {
            var file = InitializeLogging();
            var log = LogManager.GetLogger(typeof(LoggingTests));
            var marker = Guid.NewGuid().ToString();

            log.Info(marker);
            log.Error("error " + marker, new InvalidOperationException("inner " + marker));
            ((Log4NetWrapper)log).LogInfoHistory();

            var lines = ReadLog(file);
            // A leading byte order mark is trimmed before the header is compared.
            Assert.Equal("<!--LOGHEADER[START]/-->", lines[0].TrimStart('\uFEFF'));
            // The start line has a non-breaking space after "Version:".
            var started = Array.FindIndex(lines, l => l.Contains("Version:\u00A0") && l.EndsWith("started."));
            var info = Array.FindIndex(lines, l => l.Contains("INFO") && l.EndsWith(marker));
            // The start line must sit at index 8 or later and before the marker's INFO line.
            Assert.InRange(started, 8, info - 1);
            Assert.Contains(lines, l => l.Contains("ERROR") && l.EndsWith("error " + marker));
            Assert.Contains(lines, l => l.Contains("inner " + marker));
            // The last heading is the one written by this test's own LogInfoHistory call.
            var history = Array.FindLastIndex(lines, l => l.EndsWith("LOGGING LAST 500 INFO LOG MESSAGES AS WARNINGS:"));
            Assert.Contains(lines.Skip(history), l => l.Contains("WARN") && l.EndsWith(marker));
        }

        [Fact]
        public void ANewFileUnderAnInterProcessLockIsLeftUnlocked()
        {
            var file = Path.Combine(DirectoryConstants.TempPath, Guid.NewGuid() + ".log");
            var appender = new HeaderFileAppender { File = file, Layout = new log4net.Layout.PatternLayout("%message%newline"), LockingModel = new log4net.Appender.FileAppender.InterProcessLock() };
            // The file is opened on another thread, which is joined before this thread appends.
            var open = new Thread(appender.ActivateOptions);
            open.Start();
            open.Join();

            appender.DoAppend(new log4net.Core.LoggingEvent(new log4net.Core.LoggingEventData { Message = "from another thread", Level = log4net.Core.Level.Info }));

            // The appender is closed before the file is read and deleted.
            appender.Close();
            Assert.Contains("from another thread", ReadLog(file));
            File.Delete(file);
        }

        [Fact]
        public void InfoHistoryKeepsTheLast500Messages()
        {
            var file = InitializeLogging();
            var log = (Log4NetWrapper)LogManager.GetLogger(typeof(Log4NetWrapper));
            // Writing 600 messages is 100 more than the history keeps.
            for (var i = 0; i < 600; i++)
            {
                log.Info("history " + i);
            }

            log.LogInfoHistory();

            var lines = ReadLog(file);
            var history = Array.FindLastIndex(lines, l => l.EndsWith("LOGGING LAST 500 INFO LOG MESSAGES AS WARNINGS:"));
            // Only warnings from this logger type after the last heading are counted, so entries
            // from other tests do not interfere.
            var written = lines.Skip(history + 1).Where(l => l.Contains("WARN  " + typeof(Log4NetWrapper).FullName + " - ")).ToList();
            Assert.Equal(500, written.Count);
            // Keeping the last 500 of messages 0 to 599 leaves messages 100 to 599, so the last
            // one is 599.
            Assert.EndsWith("history 599", written.Last());
        }
    }
}
