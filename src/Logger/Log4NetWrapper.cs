using System;
using System.Collections.Concurrent;

using log4net;

using Sap.Plc.Common.Utilities.Extensions;

namespace Sap.Plc.Common.Utilities.Logger
{
    /// <summary>
    /// Wraps a log4net logger and keeps the info messages of all instances in one shared history.
    /// </summary>
    public class Log4NetWrapper : ILogger
    {
        private readonly ILog logger;
        /// <summary>
        /// Trimming leaves room for the new entry, so the queue holds at most this many entries.
        /// </summary>
        private const int HistoryMaxSize = 500;

        // logHistory is static because the history over the whole program is supposed to be stored
        // all logs are stored, regardless from which log module instance on
        private static readonly ConcurrentQueue<LogHistoryEntry> InfoHistory =
            new ConcurrentQueue<LogHistoryEntry>();

        /// <summary>
        /// Static like the queue, so trimming and adding are serialized across all wrappers.
        /// </summary>
        private static readonly object lockObject = new object();

        public Log4NetWrapper(Type type)
        {
            this.logger = log4net.LogManager.GetLogger(type);
        }

        #region ILogger

        public void Debug(object message)
        {
            if (this.logger == null) throw new Exception("The logger is not instantiated or configured.");
            this.logger.Debug(message);
        }

        public void Debug(object message, Exception ex)
        {
            if (this.logger == null) throw new Exception("The logger is not instantiated or configured.");
            this.logger.Debug(message, ex);
        }

        public void Error(object message)
        {
            if (this.logger == null) throw new Exception("The logger is not instantiated or configured.");
            this.logger.Error(message);
        }

        public void Error(object message, Exception ex)
        {
            if (this.logger == null) throw new Exception("The logger is not instantiated or configured.");
            this.logger.Error(message, ex);
        }

        public void Fatal(object message)
        {
            if (this.logger == null) throw new Exception("The logger is not instantiated or configured.");
            this.logger.Fatal(message);
        }

        public void Fatal(object message, Exception ex)
        {
            if (this.logger == null) throw new Exception("The logger is not instantiated or configured.");
            this.logger.Fatal(message, ex);
        }
        public void Info(object message)
        {
            if (this.logger == null) throw new Exception("The logger is not instantiated or configured.");
            this.logger.Info(message);
            // The message is recorded after logging, so it enters the history even if appenders
            // filter it out.
            this.AddInfoToHistory(message);
        }

        public void Info(object message, Exception ex)
        {
            if (this.logger == null) throw new Exception("The logger is not instantiated or configured.");
            this.logger.Info(message, ex);
            this.AddInfoToHistory(message);
        }

        public void Warn(object message)
        {
            if (this.logger == null) throw new Exception("The logger is not instantiated or configured.");
            this.logger.Warn(message);
        }

        public void Warn(object message, Exception ex)
        {
            if (this.logger == null) throw new Exception("The logger is not instantiated or configured.");
            this.logger.Warn(message, ex);
        }
        #endregion

        /// <summary>
        ///     Write logged info actions in log as warnings for better visibility of statistics.
        /// </summary>
        public void LogInfoHistory()
        {
            // The header always states the maximum, not the number of entries actually written.
            this.logger.Warn($"LOGGING LAST {HistoryMaxSize} INFO LOG MESSAGES AS WARNINGS:");

            // ToArray creates a current copy of the history that can be accessed without synchronization.
            // see: https://docs.microsoft.com/en-us/dotnet/standard/collections/thread-safe/
            // every changes to the queue are reflected in a new copy of the array when reading is needed
            foreach (var logEntry in InfoHistory.ToArray())
            {
                this.logger.Warn(logEntry.Message);
            }
        }

        /// <summary>
        ///     Adds message to log history which can be logged as warning when needed.
        ///     <br/>
        ///     ! Attention: This might corrupt log when parsing functionality is used!
        /// </summary>
        /// <param name="message"> Logged message that will be added to history. </param>
        private void AddInfoToHistory(object message)
        {
            lock (lockObject)
            {
                // remove items until they are enough space for the new entry
                while (InfoHistory.Count >= HistoryMaxSize)
                {
                    InfoHistory.TryDequeue(out var _);
                }

                InfoHistory.Enqueue(new LogHistoryEntry(message?.ToString()));
            }
        }

        private class LogHistoryEntry
        {
            public LogHistoryEntry(string message)
            {
                this.Message = message;
            }

            public string Message { get; }
        }
    }
}
