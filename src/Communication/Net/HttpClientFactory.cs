/*
 * Builds HttpClient instances for one endpoint. Each gets a fresh handler from the handler factory
 * for the given session and redirect setting, the endpoint's base address, a timeout and the
 * session's stored headers.
 */
using System;
using System.Net.Http;
using Sap.Plc.Common.Utilities.Extensions;

namespace Sap.Plc.Common.Utilities.Communication.Net
{
    public class HttpClientFactory
    {
        private readonly HttpEndpoint endpoint;
        private readonly HttpClientHandlerFactory handlerFactory;

        public HttpClientFactory(HttpClientHandlerFactory handlerFactory, HttpEndpoint endpoint)
        {
            handlerFactory.ThrowIfNull();
            endpoint.ThrowIfNull();

            this.handlerFactory = handlerFactory;
            this.endpoint = endpoint;
        }

        public HttpClient Create(SessionInfo session, bool allowRedirect = false, double? timeOutSeconds = null)
        {
            session.ThrowIfNull();

            var client = new HttpClient(handlerFactory.CreateInstance(session, allowRedirect))
            {
                BaseAddress = endpoint.BaseAddress,
                Timeout = TimeSpan.FromSeconds(timeOutSeconds > 0 ? timeOutSeconds.Value : CommunicationProtocolManager.TCPSocketTimeOut.TotalSeconds)
            };

            // Copying the session's headers here is what restores the CSRF token and other stored
            // headers after a client rebuild.
            foreach (var header in session.Header)
            {
                client.DefaultRequestHeaders.Add(header.Key, header.Value);
            }

            return client;
        }
    }
}
