using System;

namespace Sap.Plc.Common.Utilities.Logger
{
    /// <summary>
    /// The logging calls that every class of the library makes; Log4NetWrapper implements it.
    /// </summary>
    public interface ILogger
    {
        void Debug(object message);

        void Debug(object message, Exception ex);

        void Info(object message);

        void Info(object message, Exception ex);

        void Warn(object message);

        void Warn(object message, Exception ex);

        void Error(object message);

        void Error(object message, Exception ex);

        void Fatal(object message);

        void Fatal(object message, Exception ex);
    }
}
