using System;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Linq;

using Microsoft.Web.WebView2.Wpf;

using Sap.Plc.Common.Utilities.AppLifecycle;
using Sap.Plc.Common.Utilities.Communication.Net;
using Sap.Plc.Common.Utilities.Extensions;
using Sap.Plc.Common.Utilities.Logger;

namespace Sap.Plc.Common.Utilities.Services
{
    public class LogoutService
    {
        private static readonly ILogger Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly AuthenticationClientFactoryProvider authenticationClientFactoryProvider;
        private readonly IManagableWindow appLifecycle;
        private readonly SessionInfo defaultSession;

        public LogoutService(
            AuthenticationClientFactoryProvider authenticationClientFactoryProvider,
            IManagableWindow appLifecycle,
            SessionInfo defaultSession = null)
        {
            authenticationClientFactoryProvider.ThrowIfNull();

            this.authenticationClientFactoryProvider = authenticationClientFactoryProvider;
            this.appLifecycle = appLifecycle;
            this.defaultSession = defaultSession;
        }

        /// <param name="session">If not explicitly set the default session from constructor will be used.
        /// If there is no default session then no logout is done.</param>
        public async Task LogoutUserPermanentlyAsync(SessionInfo session = null)
        {
            SessionInfo sessionToUse = session ?? defaultSession;
            SessionData cookie = sessionToUse?.GetAllCookiesAsSessionData().FirstOrDefault();

            // With no session, or a session without cookies, nothing is logged out and no window
            // is created.
            if (cookie == null)
            {
                return;
            }

            Log.Debug("Logout user and delete session information.");

            LogoutProxy logoutProxy = new LogoutProxy();
            IAuthenticatingClient client = authenticationClientFactoryProvider.CreateClient(logoutProxy, sessionToUse);
            LogoutWindow window = appLifecycle.CreateHiddenWindow<LogoutWindow>(logoutProxy);

            // The hidden window is closed even when the logout call throws, so a failed logout
            // leaves no stray window behind.
            try
            {
                await client.LogoutAsync();
            }
            finally
            {
                appLifecycle.Close(window);
            }
        }

        /// <summary>
        /// Bridges the authentication client and the hidden window: the client asks for navigation
        /// through Navigate, and the window reports completion through RaiseNavigated.
        /// </summary>
        internal class LogoutProxy : IAuthenticationProxy
        {
            public event EventHandler<System.Collections.Generic.IEnumerable<Cookie>> Navigated;

            public event EventHandler Aborted;

            public event EventHandler<string> NavigateRequested;

            public void Navigate(string targetUrl)
            {
                this.NavigateRequested?.Invoke(this, targetUrl);
            }

            public void Abort()
            {
                this.Aborted?.Invoke(this, EventArgs.Empty);
            }

            /// <summary>
            /// The url argument is not forwarded; subscribers of Navigated always receive a null
            /// cookie list.
            /// </summary>
            public void RaiseNavigated(string url)
            {
                this.Navigated?.Invoke(this, default);
            }
        }

        /// <summary>
        /// Minimized, borderless window that hosts a WebView2 only so the logout page can be loaded
        /// without being shown.
        /// </summary>
        private class LogoutWindow : Window
        {
            private static readonly ILogger Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

            private LogoutProxy browserProxy;
            private WebView2 browser;
            private string targetUrl;

            public LogoutWindow()
            {
                this.WindowState = WindowState.Minimized;
                this.WindowStyle = WindowStyle.None;
            }

            protected override void OnInitialized(EventArgs e)
            {
                base.OnInitialized(e);
                Border parent = new Border();
                this.browser = new WebView2();
                parent.Child = this.browser;
                this.AddChild(parent);

                // The proxy may already be set as DataContext before initialization; if not, the
                // DataContextChanged handler picks it up later.
                LogoutProxy proxy = this.DataContext as LogoutProxy;

                if (proxy != null)
                {
                    this.browserProxy = proxy;
                    this.RegisterHandler();
                }

                this.DataContextChanged += this.LogoutWindow_DataContextChanged;
            }

            private void LogoutWindow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
            {
                // Throws when the DataContext is cleared or replaced by something other than a
                // LogoutProxy.
                this.browserProxy = this.DataContext as LogoutProxy;
                this.browserProxy.ThrowIfNull();

                this.RegisterHandler();
            }

            private void RegisterHandler()
            {
                // Removing before adding keeps a single subscription when registration runs twice.
                this.browserProxy.NavigateRequested -= this.BrowserProxy_OnNavigate;
                this.browserProxy.NavigateRequested += this.BrowserProxy_OnNavigate;
                // NavigationCompleted is added without a prior removal, so a second registration
                // subscribes it twice.
                this.browser.NavigationCompleted += this.Browser_NavigationCompleted;
            }

            private void Browser_NavigationCompleted(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
            {
                Log.Debug("Browser navigation complete.");
                // Handlers are removed before closing, so the first completed navigation is the
                // only one reported.
                this.DeregisterHandler();
                this.Close();
                this.browserProxy.RaiseNavigated(this.targetUrl);
            }

            private void DeregisterHandler()
            {
                this.browserProxy.NavigateRequested -= this.BrowserProxy_OnNavigate;
                this.browser.NavigationCompleted -= this.Browser_NavigationCompleted;
            }

            private async void BrowserProxy_OnNavigate(object sender, string url)
            {
                // The WebView2 core must be initialized before Navigate; until then CoreWebView2
                // is null and the navigation is skipped.
                await WebView2Helper.InitializeWebViewAsync(this.browser);
                this.targetUrl = url;
                Log.Debug($"Browser is navigating to: '{url}'.");

                this.browser.Dispatcher.Invoke(() =>
                {
                    this.browser.CoreWebView2?.Navigate(url);
                });
            }
        }
    }
}
