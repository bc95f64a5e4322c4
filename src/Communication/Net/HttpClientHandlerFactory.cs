using System.Net;
using System.Net.Http;

namespace Sap.Plc.Common.Utilities.Communication.Net
{
    /// <summary>
    /// Builds the handler of each new client: cookies in the session's container, redirects
    /// followed only when asked, and the proxy credential for the system's default proxy.
    /// </summary>
    public class HttpClientHandlerFactory
    {
        private readonly Credential proxyCredential;

        public HttpClientHandlerFactory(Credential proxyCredential)
        {
            this.proxyCredential = proxyCredential;
        }

        public HttpClientHandler CreateInstance(SessionInfo session, bool allowRedirect)
        {
            var handler = new HttpClientHandler
            {
                CookieContainer = session.CookieContainer,
                UseCookies = true,
                AllowAutoRedirect = allowRedirect,
            };

            if (this.proxyCredential != null)
            {
                handler.DefaultProxyCredentials = new NetworkCredential(this.proxyCredential.UserName, this.proxyCredential.Password);
            }

            return handler;
        }
    }
}
