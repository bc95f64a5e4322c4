using log4net;
using log4net.Appender;

using Sap.Plc.Common.Utilities.FileAccess;

using System;
using System.IO;

namespace Sap.Plc.Common.Utilities.Logger
{
    /// <summary>
    /// Rolling file appender that starts each new file with a parsable header block and every open
    /// with a start message.
    /// </summary>
    public class HeaderFileAppender : RollingFileAppender
    {
        protected override void WriteHeader()
        {
            if (this.Writer != null)
            {
                // AcquireLock returns the stream; length zero means an empty new file, so the file
                // header is written only once per file, while the log header follows every open.
                var isNewFile = this.LockingModel.AcquireLock().Length == 0;
                this.LockingModel.ReleaseLock();
                if (isNewFile)
                {
                    this.WriteFileHeader();
                }

                this.WriteLogHeader();
            }

            base.WriteHeader();
        }

        public bool TryConfigureFrom(RollingFileAppender sourceAppender)
        {
            try
            {
                this.AppendToFile = sourceAppender.AppendToFile;
                this.CountDirection = sourceAppender.CountDirection;
                this.DatePattern = sourceAppender.DatePattern;
                this.DateTimeStrategy = sourceAppender.DateTimeStrategy;
                this.Encoding = sourceAppender.Encoding;
                this.ErrorHandler = sourceAppender.ErrorHandler;
                // The file name is taken without today's date so the date pattern is appended only
                // at the right end.
                this.File = this.StripDateFromFileName(sourceAppender.File, sourceAppender.DatePattern);
                this.ImmediateFlush = sourceAppender.ImmediateFlush;
                this.Layout = sourceAppender.Layout;
                // The locking model object is shared with the source appender, not copied.
                this.LockingModel = sourceAppender.LockingModel;
                this.MaxFileSize = sourceAppender.MaxFileSize;
                this.MaximumFileSize = sourceAppender.MaximumFileSize;
                this.MaxSizeRollBackups = sourceAppender.MaxSizeRollBackups;
                this.Name = sourceAppender.Name;
                this.PreserveLogFileNameExtension = sourceAppender.PreserveLogFileNameExtension;
                this.RollingStyle = sourceAppender.RollingStyle;
                this.SecurityContext = sourceAppender.SecurityContext;
                this.StaticLogFileName = sourceAppender.StaticLogFileName;
                this.Threshold = sourceAppender.Threshold;

                if (sourceAppender.FilterHead != null)
                {
                    this.AddFilter(sourceAppender.FilterHead);
                }

                // Any failure while copying or activating reports false so the caller keeps the
                // original appender.
                this.ActivateOptions();
            }
            catch
            {
                return false;
            }

            return true;
        }

        private void WriteFileHeader()
        {
            this.Writer.WriteLine("<!--LOGHEADER[START]/-->");
            this.Writer.WriteLine("<!--HELP[Manual modification of the header may cause parsing problem!]/-->");
            this.Writer.WriteLine("<!--LOGGINGVERSION[1.5.3.7185 - 630]/-->");
            this.Writer.WriteLine("<!--NAME[Log Viewer Standalone Server Log]/-->");
            this.Writer.WriteLine("<!--PATTERN[logviewer_standalone_server.log]/-->");
            this.Writer.WriteLine("<!--FORMATTER[com.sap.tc.logging.ListFormatter]/-->");
            this.Writer.WriteLine("<!--ENCODING[UTF8]/-->");
            this.Writer.WriteLine("<!--LOGHEADER[END]/-->");
        }

        private void WriteLogHeader()
        {
            var loggingData = new log4net.Core.LoggingEventData
            {
                Message = $"'{GlobalContext.Properties[LogManager.ContextKeyComponent]}'\u00A0Version:\u00A0'{GlobalContext.Properties[LogManager.ContextKeyFileVersion]}' started.",
                Level = log4net.Core.Level.Info,
                TimeStampUtc = DateTime.UtcNow
            };

            this.Writer.WriteLine();
            this.Layout.Format(this.Writer, new log4net.Core.LoggingEvent(loggingData));
            this.Writer.WriteLine();
        }

        private string StripDateFromFileName(string fileName, string datePattern)
        {
            // Note: remove date patterns on the right-hand side, because file names produced by log4net appenders with date patterns in the middle are not supported by log viewers.
            var formattedDate = DateTime.Now.ToString(datePattern);
            var index = fileName.LastIndexOf(formattedDate, StringComparison.Ordinal);
            if (index == -1)
            {
                return fileName;
            }

            return fileName.Remove(index, formattedDate.Length);
        }

        /// <summary>
        /// Exceptions during close are swallowed so shutting down logging cannot fail the caller.
        /// </summary>
        protected override void OnClose()
        {
            try
            {
                base.OnClose();
            }
            catch
            {
                //Do Nothing
            }
        }
    }
}
