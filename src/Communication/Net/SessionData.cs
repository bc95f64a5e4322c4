/*
 * Copies a cookie's name, value, domain and path into get-only properties; the cookie's other
 * fields, such as its expiry and flags, are not kept.
 */
using System.Net;

namespace Sap.Plc.Common.Utilities.Communication.Net
{
    /// <summary>
    /// The data of one cookie of a session.
    /// </summary>
    public class SessionData
    {
        public SessionData(Cookie cookie)
        {
            this.Name = cookie.Name;
            this.Value = cookie.Value;
            this.Domain = cookie.Domain;
            this.Path = cookie.Path;
        }

        public string Name { get; }

        public string Value { get; }

        public string Domain { get; }

        public string Path { get; }
    }
}
