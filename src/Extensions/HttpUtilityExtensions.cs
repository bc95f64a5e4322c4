/*
 * Percent-encodes a string so reserved URL characters survive as data, e.g. a/b?c becomes
 * a%2fb%3fc.
 */
using System.Web;

namespace Sap.Plc.Common.Utilities.Extensions
{
    public static class HttpUtilityExtensions
    {
        public static string UrlEncode(this string toEncode)
        {
            if (!string.IsNullOrEmpty(toEncode))
            {
                // Percent signs are escaped first so the %XX sequences added later are not
                // re-escaped, and ? is escaped before UrlPathEncode, which encodes only the part
                // before a question mark.
                toEncode = HttpUtility.UrlPathEncode(toEncode.Replace("%", "%25").Replace("?", "%3f"))
                    .Replace("&", "%26")
                    .Replace("+", "%2b")
                    .Replace("#", "%23")
                    .Replace("/", "%2f")
                    .Replace(":", "%3a")
                    .Replace("|", "%7c")
                    .Replace("`", "%60");
            }

            // Null and empty input come back unchanged.
            return toEncode;
        }
    }
}
