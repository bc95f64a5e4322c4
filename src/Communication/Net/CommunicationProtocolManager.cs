using System;

namespace Sap.Plc.Common.Utilities.Communication.Net
{
    public static class CommunicationProtocolManager
    {
        /// <summary>
        /// The timeout of a client that was given none, HttpClient's own default.
        /// </summary>
        public static readonly TimeSpan TCPSocketTimeOut = TimeSpan.FromSeconds(100);
    }
}
