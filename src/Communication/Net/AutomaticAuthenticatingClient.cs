/*
 * Signs in without user interaction by trying three methods in turn. The first posts the
 * credentials to a login form reached by following redirects. The second uses a hidden WebView2
 * window that fills the login form and returns the resulting cookies. The third sends a Basic
 * authorization request. The first two count only if VerifyAuthentication then gets a 200 from the
 * auth endpoint; their failures are logged and the next method is tried. Credentials come from the
 * caller or from the -user and -pass command-line arguments. AuthBrowser completes a shared
 * TaskCompletionSource when navigation returns to the login URL.
 */
using Microsoft.Web.WebView2.Wpf;
using Sap.Plc.Common.Utilities.Extensions;
using Sap.Plc.Common.Utilities.Logger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;

namespace Sap.Plc.Common.Utilities.Communication.Net
{
    public class AutomaticAuthenticatingClient : AuthenticatingClient
    {
        private static readonly ILogger LocalLogger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Never null after construction: a missing argument is replaced by values read from the
        /// command line.
        /// </summary>
        private readonly Credential credentials;

        private const string Username = "username";
        private const string Password = "password";

        /// <summary>
        /// Cookie set by the login form's host; its name and value are posted back as a form field.
        /// </summary>
        private const string UaaCsrfCookieName = "X-Uaa-Csrf";

        private const string AuthenticationMethodBasic = "Basic";

        // Inherited via AuthenticatingClient
        protected override ILogger Log { get => LocalLogger; }

        public AutomaticAuthenticatingClient(HttpClientFactory factory, Credential credentials = null, SessionInfo session = null)
            : base(factory, session)
        {
            // GetCredentials throws ArgumentNullException when either flag is absent, so
            // construction fails rather than producing a client without credentials.
            this.credentials = credentials ?? GetCredentials();
        }

        protected override async Task AuthenticateInternalAsync()
        {
            try
            {
                // First check if we are interacting with a SAP Cloud Foundry based backend that supports OAuth authentication
                await AuthenticateOauth().ConfigureAwait(false);
                // A false result has already reset the client and session, so the browser attempt
                // starts without cookies from this attempt.
                if (await VerifyAuthentication())
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed to login via OAuth.", ex);
                // Turning auto-redirect off rebuilds the client but keeps the session, so the
                // browser attempt and later requests see raw redirect statuses.
                SetAllowAutoRedirect(false);
            }

            try
            {
                // If we are runnning against a regular web-application use the browser to simulate a login-redirect.
                await AuthenticateBrowser().ConfigureAwait(false);
                if (await VerifyAuthentication())
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                // Browser failures, the timeout included, are only logged, and Basic
                // authentication is attempted regardless.
                Log.Error("Failed to login via Browser.", ex);
            }

            // If nothing helps, check if we are dealing with an NGINX instance that supports basic authentication.
            await AuthenticateBasic().ConfigureAwait(false);
        }

        private async Task<bool> AuthenticateBasic()
        {
            Log.Debug("Trying to login via Basic Authentication.");
            // The user name and the plain password are joined with a colon. For example, user and
            // secret give user:secret, which ToBase64 encodes as UTF-8 to dXNlcjpzZWNyZXQ=.
            var credentialsBasicForm = credentials.UserName + ":" + credentials.Password.ToUnsecureUnicode();
            // Set on the client rather than in the session, so it lasts only until it is cleared
            // below or the client is rebuilt.
            this.Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(AuthenticationMethodBasic, ToBase64(credentialsBasicForm));

            using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, GetAuthUri()))
            using (var response = await this.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                var result = response.IsSuccessStatusCode;
                // Cleared before returning, so later requests on this client do not carry the
                // credentials.
                this.Client.DefaultRequestHeaders.Authorization = null;
                return result;
            }
        }

        private async Task AuthenticateOauth()
        {
            // Redirects are followed here so that the auth URL ends on the login form.
            SetAllowAutoRedirect(true);

            Log.Debug("Trying to login via OAuth.");

            Uri loginFormUri;
            using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, GetAuthUri()))
            using (var response = await this.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                // With auto-redirect on, RequestMessage of the final response is the last request
                // sent, so this is the login form's address rather than the auth URL.
                loginFormUri = response.RequestMessage.RequestUri;
            }

            // The cookie must already be in the session from the GET above; without it the post
            // cannot be built and this method fails.
            var csrfCookie = Session.GetCookie(loginFormUri, UaaCsrfCookieName);
            if (csrfCookie == null)
            {
                throw new HttpCommunicationException(CommunicationStatusCode.UnauthorizedError, "CSRF Token could not be retrieved from UAA.");
            }

            var postLogin = new List<KeyValuePair<string, string>>();
            postLogin.Add(new KeyValuePair<string, string>(Username, credentials.UserName));
            postLogin.Add(new KeyValuePair<string, string>(Password, credentials.Password.ToUnsecureUnicode()));
            postLogin.Add(new KeyValuePair<string, string>(csrfCookie.Name, csrfCookie.Value));
            var doLoginUri = new Uri($"{loginFormUri}.do");

            // because doLogin POST call href points to different domain than login form, the session cookie needs to be copied to the target domain
            TransferSessionCookies(doLoginUri);

            using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, doLoginUri))
            {
                requestMessage.Content = new FormUrlEncodedContent(postLogin);

                using (var response = await this.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    // With redirects still on, the status checked is that of the last response in
                    // any redirect chain after the post.
                    if (!response.IsSuccessStatusCode)
                    {
                        Log.Error($"Call to URI: '{doLoginUri}' failed. Response status code was:'{response.StatusCode}'.");
                        throw HandleInvalidHttpStatusCode(response.StatusCode);
                    }
                }
            }

            // Auto-redirect is turned off here on success; if anything throws, the caller turns it
            // off.
            SetAllowAutoRedirect(false);
        }

        private async Task AuthenticateBrowser()
        {
            Log.Debug("Trying to login via browser.");

            //Simulate GUI-less display of a WinForms or WPF
            var signal = new TaskCompletionSource<IEnumerable<Cookie>>();
            AuthBrowser browser = null;

            // Since this is a view-related window (instance of dialog) and thus UI-related,
            // it has to be called in the context of the UI dispatcher thread in order to avoid cross thread access.
            Application.Current.Dispatcher.Invoke(() => {
                // The window is shown and hidden at once, so it exists without staying visible.
                // Navigate is async void, so Invoke returns before the sign-in ends.
                browser = new AuthBrowser(signal, credentials);
                browser.Show();
                browser.Hide();
                browser.Navigate(GetAuthUri());
            });

            // Read before waiting, so the cookies are stored under the client's base address.
            var uri = Client.BaseAddress;
            // This waits until the browser reaches the login URL again, at most for the client's
            // timeout; then the hidden window is closed and the next sign-in is tried.
            if (await Task.WhenAny(signal.Task, Task.Delay(Client.Timeout)).ConfigureAwait(false) != signal.Task)
            {
                Application.Current.Dispatcher.Invoke(browser.Close);
                throw new TimeoutException("The browser did not reach the login URL again.");
            }

            // The signal can also carry an exception from WebView2 initialization, which is
            // rethrown here.
            var auth = await signal.Task;
            SetCookies(uri, auth);
        }

        private void TransferSessionCookies(Uri targetUri)
        {
            // Names already present for the target are collected first, so existing cookies of the
            // target are not overwritten.
            var targetCookieNames = new HashSet<string>();
            foreach (Cookie c in Session.CookieContainer.GetCookies(targetUri))
            {
                targetCookieNames.Add(c.Name);
            }

            foreach (var c in Session.GetAllCookies())
            {
                if (!targetCookieNames.Contains(c.Name))
                {
                    // Only name and value are copied from each cookie in the session; other
                    // attributes of the source cookie are not carried over to the target URI.
                    Session.CookieContainer.SetCookies(targetUri, $"{c.Name}={c.Value}");
                }
            }
        }

        private static string ToBase64(string stringToEncode)
        {
            // Empty or whitespace-only input gives an empty string instead of an encoded value.
            if (string.IsNullOrWhiteSpace(stringToEncode))
            {
                return string.Empty;
            }

            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(stringToEncode));
        }

        internal static Credential GetCredentials()
        {
            LocalLogger.Debug("Reading credentials from command line.");

            String username = null;
            String password = null;
            var argv = Environment.GetCommandLineArgs();
            // The flags must match exactly, case included; each value is the argument right after
            // its flag.
            var argUserIndex = Array.FindIndex(argv, x => x.Equals("-user"));
            var argPassIndex = Array.FindIndex(argv, x => x.Equals("-pass"));

            // Both flags are required, but a flag with no following argument leaves that field
            // null instead of failing. For example, "-user bob -pass" gives a null password.
            if (argUserIndex == -1 || argPassIndex == -1)
            {
                LocalLogger.Debug("Credentials missing or invalid from command line.");
                throw new ArgumentNullException("CommandLine Credentials not provided use -user -pass arguments.");
            }

            if (argv.Length > argUserIndex + 1)
            {
                username = argv[argUserIndex + 1];
            }
            if (argv.Length > argPassIndex + 1)
            {
                password = argv[argPassIndex + 1];
            }

            return new Credential(username, password);
        }
    }

    // Simulate a web-browser, needed for GUI-less sign-on
    internal class AuthBrowser : Window
    {
        private static readonly ILogger Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly WebView2 browser;
        private readonly TaskCompletionSource<IEnumerable<Cookie>> signal;
        private readonly Credential credentials;
        /// <summary>
        /// The URL passed to Navigate; loading it again marks the end of the login flow.
        /// </summary>
        private Uri targetUrl;
        /// <summary>
        /// Prevents filling and submitting the form a second time, for example when a rejected
        /// login shows the form again.
        /// </summary>
        private bool loginFormFilled;

        public AuthBrowser(TaskCompletionSource<IEnumerable<Cookie>> signal, Credential credentials)
        {
            this.signal = signal;
            this.credentials = credentials;

            Log.Debug("Create hidden authentication window to authenticate automatically.");

            var border = new Border();
            browser = new WebView2();
            // NavigationCompleted fires for every page load, so each load is checked in
            // Browser_LoadCompleted.
            browser.NavigationCompleted += Browser_LoadCompleted;
            border.Child = browser;
            AddChild(border);

            Log.Debug("Window created successfully.");
        }

        private void CoreWebView2_ClientCertificateRequested(object sender, CoreWebView2ClientCertificateRequestedEventArgs e)
        {
            // The first mutually trusted certificate is picked without prompting. The event is
            // marked handled in both branches, so no certificate dialog is shown even when none
            // matches.
            var certs = e.MutuallyTrustedCertificates;
            if(certs.Count() > 0)
            {
                e.SelectedCertificate = certs.FirstOrDefault();
                e.Handled = true;
            }
            else
            {
                // No certificate found to be selected.
                e.Handled = true;
            }
        }

        /// <summary>
        /// async void: a failure during initialization completes the signal with it and closes the
        /// window.
        /// </summary>
        public async void Navigate(Uri location)
        {
            try
            {
                await WebView2Helper.InitializeWebViewAsync(browser);
            }
            catch (Exception ex)
            {
                signal.TrySetException(ex);
                Close();
                return;
            }

            // Subscribed only after initialization, since CoreWebView2 is not available before
            // then.
            browser.CoreWebView2.ClientCertificateRequested += CoreWebView2_ClientCertificateRequested;

            Log.Debug($"Received request to navigate to '{location}'.");
            targetUrl = location;
            WebView2Helper.ClearAuthenticationCache(browser);
            browser.Dispatcher.Invoke(() =>
            {
                browser.CoreWebView2?.Navigate(location.AbsoluteUri);
            });
        }

        private async void Browser_LoadCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Matches once redirects lead back to the auth URL with its ts query. If the server
            // serves that URL without redirecting, this already matches on the first load.
            if (browser.Source == targetUrl)
            {
                signal.SetResult(await WebView2Helper.getCookiesForCurrentBrowserUri(browser));
                // Need to close the window because we need to navigate to new url afterwards.
                Log.Debug("Reached the final destination, closing the authentication window.");
                Close();
            }
            // Just navigated to a web form publishing page; the form is filled in once.
            else if(!loginFormFilled && await browser.CoreWebView2.ExecuteScriptAsync("window.document.getElementsByName('j_username').length") != "0")
            {
                loginFormFilled = true;
                await TryFillLoginForm();
            }
        }

        private async Task TryFillLoginForm()
        {
            Log.Debug("Entering credentials automatically.");
            // The values are JavaScript-string-encoded before being placed inside the
            // single-quoted literal, so quotes in the credentials do not break the script.
            await browser.CoreWebView2?.ExecuteScriptAsync("window.document.getElementsByName('j_username')[0].setAttribute('value', '" + System.Web.HttpUtility.JavaScriptStringEncode(credentials.UserName) + "')");
            await browser.CoreWebView2?.ExecuteScriptAsync("window.document.getElementsByName('j_password')[0].setAttribute('value', '" + System.Web.HttpUtility.JavaScriptStringEncode(credentials.Password.ToUnsecureUnicode()) + "')");
            Log.Debug("Simulate login button press.");
            // The click triggers the next navigation, which Browser_LoadCompleted checks again
            // against the target URL.
            await browser.CoreWebView2?.ExecuteScriptAsync("window.document.getElementById('logOnFormSubmit').click()");
        }
    }
}
