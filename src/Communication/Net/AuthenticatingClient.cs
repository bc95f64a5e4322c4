/*
 * Base for clients that sign in to a remote service over HTTP and then send requests using the
 * resulting cookies, CSRF header and session headers. An HttpClient is built lazily from the
 * factory using the current SessionInfo, redirect flag and timeout. It is dropped whenever any of
 * these change, so the next access rebuilds it. AuthenticateAsync runs the subclass's sign-in and
 * then fetches a CSRF token from the auth endpoint. If no token comes back, it falls back to
 * requiring a 200 from that endpoint. Transport failures and unexpected HTTP statuses become
 * HttpCommunicationException codes, and any exception leaving AuthenticateAsync first resets the
 * client and discards the session.
 */
using Sap.Plc.Common.Utilities.Extensions;
using Sap.Plc.Common.Utilities.Logger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Sap.Plc.Common.Utilities.Communication.Net
{
    public abstract class AuthenticatingClient : IAuthenticatingClient
    {
        /// <summary>
        /// Supplied by each subclass, so the shared code here logs through that subclass's logger.
        /// </summary>
        protected abstract ILogger Log { get; }

        /// <summary>
        /// A request carrying this header with the value "fetch" asks the server to return a token
        /// in the same header; the returned value is then kept as a default header for later
        /// requests.
        /// </summary>
        private const string HttpHeaderCsrf = "x-csrf-token";
        private const string HttpHeaderCsrfFetch = "fetch";

        /// <summary>
        /// Relative path resolved against the client's BaseAddress. It is used both to fetch the
        /// CSRF token and to check whether the session is authenticated.
        /// </summary>
        private const string AuthPath = "sap/plc/xs/rest/dispatcher.xsjs/auth";

        /// <summary>
        /// Used by GetAuthUri together with a timestamp query; it replaces whatever path
        /// BaseAddress has.
        /// </summary>
        private const string LoginPath = "/auth/login.html";

        private const string LogoutPath = "/logout";

        private readonly HttpClientFactory factory;

        /// <summary>
        /// Both are inputs to factory.Create. Changing either through SetAllowAutoRedirect or
        /// SetTimeout throws away the current client but keeps the session.
        /// </summary>
        private bool allowAutoRedirect;
        /// <summary>
        /// Null means the factory picks its default timeout; the factory also falls back to that
        /// default for zero or negative values.
        /// </summary>
        private double? timeOutSeconds;
        private HttpClient client;
        private SessionInfo session;
        /// <summary>
        /// Created on first access and cached. Every reset path leaves the field null, so the next
        /// access builds a fresh client from the current session.
        /// </summary>
        protected HttpClient Client => client ?? (client = factory.Create(Session, allowAutoRedirect, timeOutSeconds));

        public SessionInfo Session
        {
            get => session;
            // Replacing the session also drops the cached client reference, so the next Client
            // access is built from the new session.
            private set
            {
                session = value;
                client = null;
            }
        }

        protected AuthenticatingClient(HttpClientFactory factory, SessionInfo session)
        {
            factory.ThrowIfNull();

            this.factory = factory;
            // A null session is replaced by an empty one, so Session is never null after
            // construction.
            Session = session ?? new SessionInfo();
        }

        public TimeSpan Timeout
        {
            // Reading the timeout builds the client if none exists yet.
            get => Client.Timeout;
            // SetTimeout rebuilds the client only when the value in seconds actually changes.
            set => SetTimeout(value);
        }

        public async Task AuthenticateAsync()
        {
            try
            {
                // The CSRF fetch runs only after the subclass sign-in returned without throwing,
                // on the same client and session.
                await AuthenticateInternalAsync().ConfigureAwait(false);
                await FetchCsrfTokenAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is WebException || ex is HttpRequestException)
            {
                // HandleAuthenticationError logs, resets the client and session, and returns the
                // mapped exception, which is thrown here.
                throw HandleAuthenticationError(ex);
            }
            catch (Exception e)
            {
                // Any other exception is logged and rethrown unchanged after the session is
                // discarded, including an HttpCommunicationException from the CSRF step, which has
                // already reset once.
                Log.Error("An un-handled exception has occurred during authentication.", e);
                ResetClient();
                throw;
            }
        }

        public Task DownloadAsync(Uri requestUri, System.IO.FileStream destination, System.IProgress<DownloadProgressData> progress, System.Threading.CancellationToken cancellationToken)
        {
            // Used only for the log text: a relative URI is prefixed with BaseAddress, and an
            // absolute one is logged as is.
            var uri = requestUri.IsAbsoluteUri ? string.Empty : Client.BaseAddress.ToString();
            Log.Debug($"Retrieving a file from: '{uri}{requestUri.OriginalString}'.");
            return Client.DownloadAsync(requestUri, destination, progress, cancellationToken);
        }

        public Task<string> GetStringAsync(Uri requestUri)
        {
            var uri = requestUri.IsAbsoluteUri ? string.Empty : Client.BaseAddress.ToString();
            Log.Debug($"Retrieving data from: '{uri}{requestUri.OriginalString}'.");
            return Client.GetStringAsync(requestUri);
        }

        public virtual async Task LogoutAsync()
        {
            try
            {
                // The relative LogoutPath is resolved against the client's BaseAddress.
                using (var request = new HttpRequestMessage(HttpMethod.Get, LogoutPath))
                using (var response = await SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    var statusCode = response.StatusCode;

                    // A 302 with a Location on logout is followed by hand, and the final status
                    // decides whether logout is logged as successful.
                    if (statusCode == HttpStatusCode.Found && response.Headers.Location != null)
                    {
                        statusCode = await FollowRedirect(response).ConfigureAwait(false);
                    }

                    if (statusCode == HttpStatusCode.OK)
                    {
                        Log.Debug("Logout user was successful.");
                    }
                    else
                    {
                        Log.Warn($"Logout user was not successful, response was {statusCode}");
                    }
                }
            }
            catch (Exception e) when (e is HttpRequestException || e is WebException)
            {
                // Transport failures are only logged and never surface to the caller; other
                // exceptions propagate, but the finally block still runs.
                Log.Error("Error during logout user at IDP.", e);
            }
            finally
            {
                // Whatever the outcome, the client and session are discarded, so the next request
                // starts without cookies or stored headers.
                ResetClient();
            }
        }

        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption = HttpCompletionOption.ResponseHeadersRead)
        {
            return this.Client.SendAsync(request, completionOption);
        }

        public async Task<bool> VerifyAuthentication()
        {
            // Any status other than 200 counts as not authenticated, a 302 included; the session
            // is then discarded before returning false.
            var statusCode = await CheckAuthentication().ConfigureAwait(false);
            if (statusCode != HttpStatusCode.OK)
            {
                ResetClient();
                return false;
            }

            Log.Info("Authentication at remote IDP was successful.");

            return true;
        }

        public void Dispose()
        {
            // Note: do not dispose HttpClient via using or dispose, only dispose on cleanup because connection pooling.
            // More information: https://docs.microsoft.com/en-us/aspnet/web-api/overview/advanced/calling-a-web-api-from-a-net-client#other-problems-with-httpclient-code-in-client-applications
            client?.Dispose();
        }

        protected abstract Task AuthenticateInternalAsync();

        protected void SetAllowAutoRedirect(bool value)
        {
            // Comparing first means a call with the current value keeps the existing client and
            // its pooled connections.
            if (this.allowAutoRedirect != value)
            {
                this.allowAutoRedirect = value;
                ResetClientKeepSession();
            }
        }

        protected void SetTimeout(TimeSpan value)
        {
            // Compared in seconds; for example, setting 30 s twice rebuilds the client only on the
            // first call.
            if (this.timeOutSeconds != value.TotalSeconds)
            {
                this.timeOutSeconds = value.TotalSeconds;
                ResetClientKeepSession();
            }
        }

        protected bool AddDefaultRequestHeader(string key, string value)
        {
            // Storing the header in the session as well lets it survive ResetClientKeepSession,
            // because the factory copies session headers into each new client. ResetClient drops
            // it together with the session.
            Session.AddOrReplaceHeader(key, value);
            return Client.DefaultRequestHeaders.TryAddWithoutValidation(key, value);
        }

        protected Uri GetAuthUri()
        {
            // The query carries the current local time in ticks, so successive login URLs normally
            // differ. Setting Path replaces the base path while scheme, host and port are kept.
            return new UriBuilder(Client.BaseAddress)
            {
                Path = LoginPath,
                Query = $"ts={DateTime.Now.Ticks}",
            }.Uri;
        }

        protected Uri GetLogoutUri()
        {
            return new UriBuilder(Client.BaseAddress)
            {
                Path = LogoutPath,
            }.Uri;
        }

        protected async Task FetchCsrfTokenAsync()
        {
            Log.Debug("Fetching CSRF token.");

            using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, AuthPath))
            {
                requestMessage.Headers.Add(HttpHeaderCsrf, HttpHeaderCsrfFetch);

                using (var response = await SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        // Only the first value of the header is used; a missing header gives null.
                        var csrfToken = GetHeader(response.Headers, HttpHeaderCsrf);
                        if (!string.IsNullOrEmpty(csrfToken))
                        {
                            Log.Debug("Received CSRF token successfully.");
                            AddDefaultRequestHeader(HttpHeaderCsrf, csrfToken);
                            return;
                        }

                        // A success response without a token is accepted only if a plain request
                        // to the auth path then returns 200. Otherwise ProveAuthenticated resets
                        // and throws.
                        Log.Warn("The CSRF token was not sent by the remote system.");
                        await ProveAuthenticated().ConfigureAwait(false);
                        return;
                    }

                    // Any non-success status discards the session before the status is mapped to
                    // an exception.
                    ResetClient();
                    throw HandleInvalidHttpStatusCode(response.StatusCode);
                }
            }
        }

        private async Task ProveAuthenticated()
        {
            var statusCode = await CheckAuthentication().ConfigureAwait(false);
            if (statusCode != HttpStatusCode.OK)
            {
                ResetClient();
                throw HandleInvalidHttpStatusCode(statusCode);
            }
        }

        /// <summary>
        /// Returns the raw status of the auth request. Whether redirects were followed first
        /// depends on the client's current auto-redirect setting.
        /// </summary>
        private async Task<HttpStatusCode> CheckAuthentication()
        {
            Log.Info("Checking client is authenticated at remote IDP.");

            try
            {
                using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, AuthPath))
                using (var response = await this.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    return response.StatusCode;
                }
            }
            catch (Exception e) when (e is WebException || e is HttpRequestException)
            {
                throw HandleAuthenticationError(e);
            }
        }

        protected void SetCookies(Uri uri, IEnumerable<Cookie> cookies)
        {
            // A null sequence is ignored; otherwise each cookie is added to the session's
            // container under the given URI.
            if (cookies != null)
            {
                foreach (var cookie in cookies)
                {
                    Session.CookieContainer.Add(uri, cookie);
                }
            }
        }

        protected void ResetClientKeepSession()
        {
            Log.Debug("Renew communication channel, keeping session.");
            // Only the client is replaced; the session and its headers stay and are copied into
            // the next client.
            this.client?.Dispose();
            this.client = null;
        }

        protected void ResetClient()
        {
            Log.Debug("Renew communication channel, clearing session.");
            // The Session setter also sets the client field to null, so cookies, stored headers
            // and the CSRF token are all gone for the next request.
            this.client?.Dispose();
            Session = new SessionInfo();
        }

        private HttpCommunicationException HandleAuthenticationError(Exception exception)
        {
            Log.Error("An exception has occurred during authentication.", exception);

            ResetClient();

            // WebException is checked before HttpRequestException; any other type maps to
            // GeneralUnexpectedError.
            var webException = exception as WebException;
            if (webException != null)
            {
                return HandleWebException(webException);
            }

            var httpException = exception as HttpRequestException;
            if (httpException != null)
            {
                return HandleHttpRequestException(httpException);
            }

            return new HttpCommunicationException(CommunicationStatusCode.GeneralUnexpectedError);
        }

        protected HttpCommunicationException HandleInvalidHttpStatusCode(HttpStatusCode statusCode)
        {
            // Both 401 and 302 map to UnauthorizedError, so a redirect the client did not follow
            // reports as a failed sign-in.
            if (statusCode == HttpStatusCode.Unauthorized || statusCode == HttpStatusCode.Found)
            {
                Log.Error("Not authorized");
                return new HttpCommunicationException(CommunicationStatusCode.UnauthorizedError);
            }

            if (statusCode == HttpStatusCode.Forbidden)
            {
                Log.Error("Missing permission for the requested remote service.");
                return new HttpCommunicationException(CommunicationStatusCode.MissingPermission);
            }

            if (statusCode == HttpStatusCode.MovedPermanently)
            {
                Log.Error("HTTP Strict Transport Security (HSTS) is activated");
                return new HttpCommunicationException(CommunicationStatusCode.HttpLoginRejectedError);
            }

            if (statusCode == HttpStatusCode.TemporaryRedirect)
            {
                Log.Error("Session inactive, user must relogin");
                return new HttpCommunicationException(CommunicationStatusCode.SessionExpired);
            }

            if (statusCode == HttpStatusCode.ProxyAuthenticationRequired)
            {
                Log.Error("Not authorized for proxy");
                return new HttpCommunicationException(CommunicationStatusCode.ProxyUnauthorizedError);
            }

            if (statusCode == HttpStatusCode.ServiceUnavailable)
            {
                Log.Error("Server unavailable or locked by another user.");
                return new HttpCommunicationException(CommunicationStatusCode.ServerUnavailableError);
            }

            // Every status not listed above ends here, for example 500 or 404.
            Log.Error($"Unknown Server Error! HttpStatusCode: '{statusCode}'");
            return new HttpCommunicationException(CommunicationStatusCode.GeneralCommunicationError);
        }

        /// <summary>
        /// Follows 302 chains recursively with the client's own cookies, resolving a relative
        /// Location against the request; there is no depth limit, so a redirect loop never ends.
        /// </summary>
        private async Task<HttpStatusCode> FollowRedirect(HttpResponseMessage response)
        {
            using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, new Uri(response.RequestMessage.RequestUri, response.Headers.Location)))
            using (var responseMessage = await SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                if (HttpStatusCode.Found == responseMessage.StatusCode && responseMessage.Headers.Location != null)
                {
                    return await FollowRedirect(responseMessage);
                }

                return responseMessage.StatusCode;
            }
        }

        private HttpCommunicationException HandleHttpRequestException(HttpRequestException e)
        {
            // An HttpRequestException wrapping a WebException gets the detailed WebException
            // mapping; otherwise the original exception is kept as the inner exception.
            if (e.InnerException is WebException webException)
            {
                return HandleWebException(webException);
            }
            else
            {
                Log.Error("Communication with the remote system failed.", e);
                return new HttpCommunicationException(CommunicationStatusCode.GeneralCommunicationError, e);
            }
        }

        private HttpCommunicationException HandleWebException(WebException webException)
        {
            // This starting value is also what remains for a ProtocolError without an
            // HttpWebResponse, since that case breaks out of the switch.
            var statusCode = CommunicationStatusCode.GeneralCommunicationError;

            switch (webException.Status)
            {
                case WebExceptionStatus.NameResolutionFailure:
                    statusCode = CommunicationStatusCode.ServerUnavailableError;
                    break;
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure:
                case WebExceptionStatus.ServerProtocolViolation:
                    statusCode = CommunicationStatusCode.HttpsProtocolError;
                    break;
                case WebExceptionStatus.ProtocolError:
                    // A protocol error with an HTTP response is judged by its status code and
                    // returns without logging the WebException here; for example, a 403 becomes
                    // MissingPermission.
                    if (webException.Response is HttpWebResponse response)
                    {
                        return HandleInvalidHttpStatusCode(response.StatusCode);
                    }

                    break;
                case WebExceptionStatus.Pending:
                case WebExceptionStatus.Timeout:
                    statusCode = CommunicationStatusCode.HttpTimeoutError;
                    break;
                case WebExceptionStatus.ProxyNameResolutionFailure:
                case WebExceptionStatus.RequestProhibitedByProxy:
                    statusCode = CommunicationStatusCode.ProxyCommunicationError;
                    break;
                default:
                    statusCode = CommunicationStatusCode.GeneralCommunicationError;
                    break;
            }

            Log.Error("Communication with the remote system failed.", webException);
            return new HttpCommunicationException(statusCode, webException);
        }

        private string GetHeader(System.Net.Http.Headers.HttpHeaders headers, string key)
        {
            // TryGetValues leaves values null when the header is absent, so a missing header
            // yields null rather than throwing.
            headers.TryGetValues(key, out IEnumerable<string> values);
            return values?.FirstOrDefault();
        }
    }
}
