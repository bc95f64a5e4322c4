/*
 * Holds one HttpClientFactory and passes it to each authenticating client it creates, so both
 * client kinds use the same endpoint and handler setup.
 */
using Sap.Plc.Common.Utilities.Extensions;

namespace Sap.Plc.Common.Utilities.Communication.Net
{
    public class AuthenticatingClientFactory
    {
        private readonly HttpClientFactory factory;

        public AuthenticatingClientFactory(HttpClientFactory factory)
        {
            factory.ThrowIfNull();

            this.factory = factory;
        }

        /// <summary>
        /// Null credentials make the new client read them from the command line in its constructor.
        /// </summary>
        public AutomaticAuthenticatingClient CreateAutoAuthenticatingHttpClient(Credential credentials = null, SessionInfo sessionData = null)
        {
            return new AutomaticAuthenticatingClient(factory, credentials, sessionData);
        }

        public BrowserAuthenticatingClient CreateBrowserClient(IAuthenticationProxy proxy, SessionInfo session = null)
        {
            return new BrowserAuthenticatingClient(proxy, factory, session);
        }
    }
}
