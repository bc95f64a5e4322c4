/*
 * Carries a CommunicationStatusCode with the exception, so callers can branch on the reason, as
 * the example's catch and the tests' assertions do. The first two constructors use the code's name
 * as the message; the third takes the caller's text.
 */
using System;

namespace Sap.Plc.Common.Utilities.Communication.Net
{
    /// <summary>
    /// A failed request to the remote server, with the reason as a status code.
    /// </summary>
    public class HttpCommunicationException : Exception
    {
        public HttpCommunicationException(CommunicationStatusCode statusCode)
            : base(statusCode.ToString())
        {
            this.StatusCode = statusCode;
        }

        public HttpCommunicationException(CommunicationStatusCode statusCode, Exception innerException)
            : base(statusCode.ToString(), innerException)
        {
            this.StatusCode = statusCode;
        }

        public HttpCommunicationException(CommunicationStatusCode statusCode, string message)
            : base(message)
        {
            this.StatusCode = statusCode;
        }

        public CommunicationStatusCode StatusCode { get; }
    }
}
