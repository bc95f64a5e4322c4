using Microsoft.Web.WebView2.Wpf;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Sap.Plc.Common.Utilities.Communication.Net
{
    /// <summary>
    /// The calls that the hidden browser windows make on their WebView2.
    /// </summary>
    public static class WebView2Helper
    {
        /// <summary>
        /// Creates the browser core; CoreWebView2 is null until this has completed.
        /// </summary>
        public static Task InitializeWebViewAsync(WebView2 webView)
        {
            return webView.EnsureCoreWebView2Async();
        }

        /// <summary>
        /// Deletes the browser's cookies, so an earlier sign-in is not reused.
        /// </summary>
        public static void ClearAuthenticationCache(WebView2 webView)
        {
            webView.CoreWebView2?.CookieManager.DeleteAllCookies();
        }

        public static async Task<IEnumerable<Cookie>> getCookiesForCurrentBrowserUri(WebView2 webView)
        {
            var cookies = await webView.CoreWebView2.CookieManager.GetCookiesAsync(webView.Source.AbsoluteUri);
            return cookies.Select(cookie => cookie.ToSystemNetCookie()).ToList();
        }
    }
}
