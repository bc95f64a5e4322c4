using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;

namespace Sap.Plc.Common.Utilities.Communication.Net
{
    /// <summary>
    /// The cookies and default headers of one signed-in session; every client built from it
    /// shares them.
    /// </summary>
    public class SessionInfo
    {
        private readonly Dictionary<string, string> header = new Dictionary<string, string>();

        public CookieContainer CookieContainer { get; } = new CookieContainer();

        /// <summary>
        /// The headers that each new client sends by default, such as the CSRF token.
        /// </summary>
        public IReadOnlyDictionary<string, string> Header => this.header;

        public void AddOrReplaceHeader(string key, string value)
        {
            this.header[key] = value;
        }

        /// <summary>
        /// Returns null when the container holds no cookie of that name for the address.
        /// </summary>
        public Cookie GetCookie(Uri uri, string name)
        {
            return this.CookieContainer.GetCookies(uri)[name];
        }

        /// <summary>
        /// CookieContainer can't list its cookies, so they are read from its domain table: each
        /// domain holds a sorted list of paths, each path a CookieCollection.
        /// </summary>
        public IEnumerable<Cookie> GetAllCookies()
        {
            var domainTable = (Hashtable)typeof(CookieContainer)
                .GetField("m_domainTable", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(this.CookieContainer);
            var cookies = new List<Cookie>();
            lock (domainTable.SyncRoot)
            {
                foreach (var pathList in domainTable.Values)
                {
                    var paths = (SortedList)pathList.GetType()
                        .GetField("m_list", BindingFlags.Instance | BindingFlags.NonPublic)
                        .GetValue(pathList);
                    foreach (CookieCollection collection in paths.Values)
                    {
                        cookies.AddRange(collection.Cast<Cookie>());
                    }
                }
            }

            return cookies;
        }

        public IEnumerable<SessionData> GetAllCookiesAsSessionData()
        {
            return this.GetAllCookies().Select(cookie => new SessionData(cookie));
        }
    }
}
