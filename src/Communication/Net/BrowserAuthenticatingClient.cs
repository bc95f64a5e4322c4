/*
 * Signs in through an IAuthenticationProxy that navigates to a URL and reports the resulting
 * cookies back. Sign-in and logout both turn the proxy's Navigated or Aborted event into a task
 * through a TaskCompletionSource. The cookies returned by sign-in are stored in the session under
 * the base address.
 */
using Sap.Plc.Common.Utilities.Extensions;
using Sap.Plc.Common.Utilities.Logger;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Sap.Plc.Common.Utilities.Communication.Net
{
    public class BrowserAuthenticatingClient : AuthenticatingClient
    {
        private static readonly ILogger LocalLogger = LogManager.GetLogger(typeof(BrowserAuthenticatingClient));

        private readonly IAuthenticationProxy proxy;

        // Inherited via AuthenticatingClient
        protected override ILogger Log { get => LocalLogger; }

        public BrowserAuthenticatingClient(IAuthenticationProxy proxy, HttpClientFactory factory, SessionInfo session = null)
            : base(factory, session)
        {
            proxy.ThrowIfNull();
            this.proxy = proxy;
        }

        protected override async Task AuthenticateInternalAsync()
        {
            IEnumerable<Cookie> cookies = await Authenticate();
            // The cookies are added under BaseAddress, the address the factory gives every client.
            SetCookies(Client.BaseAddress, cookies);
        }

        private Task<IEnumerable<Cookie>> Authenticate()
        {
            var signal = new TaskCompletionSource<IEnumerable<Cookie>>();

            // Both handlers use the Try methods, so whichever event fires after the signal has
            // completed is ignored instead of throwing.
            proxy.Aborted += (sender, args) =>
            {
                var ex = new HttpCommunicationException(CommunicationStatusCode.UnauthorizedError);
                signal.TrySetException(ex);
            };

            // Both subscriptions are made before Navigate, so an event raised during navigation is
            // not missed.
            var uri = GetAuthUri().AbsoluteUri;
            proxy.Navigated += (s, e) => signal.TrySetResult(e);
            proxy.Navigate(uri);
            return signal.Task;
        }

        /// <summary>
        /// Logout here goes through the proxy's browser and does not clear this client's session;
        /// an aborted navigation fails the logout.
        /// </summary>
        public override Task LogoutAsync()
        {
            var signal = new TaskCompletionSource<IEnumerable<Cookie>>();
            proxy.Aborted += (sender, args) => signal.TrySetException(new HttpCommunicationException(CommunicationStatusCode.GeneralCommunicationError));
            var uri = GetLogoutUri().AbsoluteUri;
            proxy.Navigated += (s, e) => signal.TrySetResult(e);
            proxy.Navigate(uri);
            return signal.Task;
        }
    }
}
