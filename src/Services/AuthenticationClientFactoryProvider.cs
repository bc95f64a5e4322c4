/*
 * Builds authenticating browser clients for one HANA endpoint. The constructor stores the endpoint
 * and an optional proxy credential. Each CreateClient call then assembles a fresh chain: an HTTP
 * endpoint from the stored address and port, a handler factory carrying the proxy credential, and
 * an HTTP client factory wrapped in AuthenticatingClientFactory, which produces the browser
 * client.
 */
namespace Sap.Plc.Common.Utilities.Services
{
    using Communication.Net;
    using Settings.HanaConfiguration;
    using Sap.Plc.Common.Utilities.Extensions;

    /// <summary>
    /// Creates instances of  <see cref="IAuthenticatingClient" /> to access Hana services pre-configuring them with required endpoint and proxy information.
    /// </summary>
    public class AuthenticationClientFactoryProvider
    {
        private readonly HanaEndpoint endpoint;
        private readonly Credential proxyCredential;

        public AuthenticationClientFactoryProvider(HanaEndpoint endpoint, Credential proxyCredential)
        {
            // Only the endpoint is checked here; proxyCredential is stored as given, null
            // included.
            endpoint.ThrowIfNull(nameof(endpoint));

            this.endpoint = endpoint;
            this.proxyCredential = proxyCredential;
        }

        public IAuthenticatingClient CreateClient(IAuthenticationProxy browserProxy, SessionInfo session = null)
        {
            var authenticatingClientFactory = this.CreateAuthenticatingClientFactory();

            return authenticatingClientFactory.CreateBrowserClient(browserProxy, session);
        }

        private AuthenticatingClientFactory CreateAuthenticatingClientFactory()
        {
            var httpEndpoint = new HttpEndpoint(this.endpoint.Address, this.endpoint.Port, null);
            return new AuthenticatingClientFactory(new HttpClientFactory(new HttpClientHandlerFactory(this.proxyCredential), httpEndpoint));
        }
    }
}
