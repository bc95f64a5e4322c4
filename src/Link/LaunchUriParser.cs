/*
 * Turns a command-line link into a LaunchUriDefinition. GetFirstLinkArg picks the first argument
 * using the expected scheme; TryParse then checks it is an absolute URI, matches its host and port
 * against the configured database endpoints, reads the last path segment as the action and the
 * query string as typed parameters. Each stage logs and returns false on failure, leaving the
 * definition null, so callers only need the bool result.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Web;

using Sap.Plc.Common.Utilities.Extensions;
using Sap.Plc.Common.Utilities.Logger;
using Sap.Plc.Common.Utilities.Settings.HanaConfiguration;

namespace Sap.Plc.Common.Utilities.Link
{
    public class LaunchUriParser
    {
        /// <summary>
        /// Endpoints a link may target; set once in the constructor and never null.
        /// </summary>
        private readonly IReadOnlyList<HanaDatabaseEndpoint> configuredConnections;

        private static readonly ILogger Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public LaunchUriParser(IReadOnlyList<HanaDatabaseEndpoint> configuredConnections)
        {
            // Throws ArgumentNullException whose parameter name is the list type's text, since no
            // name is given.
            configuredConnections.ThrowIfNull();

            this.configuredConnections = configuredConnections;
        }

        public string GetFirstLinkArg(string[] arguments)
        {
            string firstLinkArg;

            if (arguments == null)
            {
                firstLinkArg = null;
            }
            else
            {
                // Arguments are checked in order and the first one with the link scheme wins; a
                // null array or one without such an argument gives null.
                firstLinkArg = arguments.FirstOrDefault(IsArgumentProtocol);
            }

            return firstLinkArg;
        }

        public bool TryParse(string argument, out LaunchUriDefinition definition)
        {
            definition = null;

            // Stages run in this order so each later step can rely on a parsed absolute URI.
            if (!TryGetUri(argument, out var parsedUri))
            {
                return false;
            }

            var endpoint = GetEndpoint(parsedUri);
            if (endpoint == null)
            {
                Log.Error("The endpoint was not found in the configured list of connections");
                return false;
            }

            var action = GetAction(parsedUri);
            List<QueryParameter> parameters;
            // QueryParameter rejects blank values with ArgumentException, so a query such as ?id=
            // makes TryParse return false instead of throwing to the caller.
            try
            {
                parameters = GetParameter(parsedUri);
            }
            catch (ArgumentException ex)
            {
                Log.Error("The link has a parameter without a value.", ex);
                return false;
            }

            definition = new LaunchUriDefinition(endpoint, action, parameters, parsedUri?.AbsoluteUri);
            return true;
        }

        private static bool TryGetUri(string arg, out Uri parsedUri)
        {
            parsedUri = null;

            // The scheme check runs before the Uri constructor, so a valid URI with another scheme
            // is rejected without an exception.
            if (string.IsNullOrWhiteSpace(arg) || !IsArgumentProtocol(arg))
            {
                Log.Error("The link is invalid: " + arg);

                return false;
            }

            try
            {
                parsedUri = new Uri(arg, UriKind.Absolute);
                return true;
            }
            catch (UriFormatException ex)
            {
                Log.Error("The link is not a valid URI.", ex);
                return false;
            }
        }

        private static bool IsArgumentProtocol(string argument)
        {
            // Case-insensitive prefix test on the scheme name followed by ://, so an upper-case
            // scheme also matches.
            return argument.StartsWith("plc" + Uri.SchemeDelimiter, StringComparison.OrdinalIgnoreCase);
        }

        private static List<QueryParameter> GetParameter(Uri parsedUri)
        {
            var parameterList = new List<QueryParameter>();

            var fullQuery = parsedUri.Query;
            // ParseQueryString decodes percent escapes, and a repeated key keeps all its values
            // under one entry.
            var parameterCollection = HttpUtility.ParseQueryString(fullQuery);

            foreach (var parameterKey in parameterCollection.AllKeys)
            {
                parameterList.AddRange(GetNameValuePair(parameterCollection, parameterKey));
            }

            return parameterList;
        }

        private static QueryParameterName GetParamName(string parameterName)
        {
            QueryParameterName paramName;
            // A null or blank key maps to Unspecified; other names are matched ignoring case, and
            // an unknown one makes TryParse set the enum's default value.
            if (string.IsNullOrWhiteSpace(parameterName))
            {
                paramName = QueryParameterName.Unspecified;
            }
            else
            {
                Enum.TryParse(parameterName, true, out paramName);
            }

            return paramName;
        }

        private static IEnumerable<QueryParameter> GetNameValuePair(NameValueCollection parameterCollection, string parameterName)
        {
            var paramName = GetParamName(parameterName);
            var parameterList = new List<QueryParameter>();

            // The indexer joins repeated values with commas, while GetValues returns them
            // separately: ?id=1&id=2 gives value 1,2 and a count of 2, producing two parameters.
            string value = parameterCollection[parameterName];

            var parameterCount = parameterCollection.GetValues(parameterName).Length;

            // A single value is kept whole even if it contains a comma, so ?id=1,2 yields one
            // parameter 1,2; when the key repeats, commas inside a value split it as well.
            if (parameterCount > 1)
            {
                // Multiple name value pairs for this parameter in link
                foreach (var parameterValue in value.Split(','))
                {
                    parameterList.Add(new QueryParameter(paramName, parameterValue));
                }

                return parameterList;
            }

            //Single name value pair
            parameterList.Add(new QueryParameter(paramName, value));
            return parameterList;
        }

        private static LaunchUriAction GetAction(Uri parsedUri)
        {
            var actionName = LaunchUriAction.None;
            // Segments of the path /open are / and open, so the last one is the action; a bare
            // host gives only / and the action stays None. An unknown or slash-suffixed segment
            // makes TryParse fail and set the enum's default value.
            var action = parsedUri.Segments.LastOrDefault();

            if (action != "/")
            {
                Enum.TryParse(action, true, out actionName);
            }

            return actionName;
        }

        private HanaDatabaseEndpoint GetEndpoint(Uri parsedUri)
        {
            var host = parsedUri.Host;
            var port = parsedUri.Port;

            // Uri.Port is -1 when the link has no explicit port and the scheme has no default one,
            // so a link must name a port to match an endpoint.
            if (port == -1)
            {
                return null;
            }

            return GetEndpointByHostPort(host, port);
        }

        private HanaDatabaseEndpoint GetEndpointByHostPort(string host, int port)
        {
            // Host compares case-insensitively and port exactly; the first matching configured
            // endpoint wins.
            return GetEndpoint(configuredConnections, x => string.Equals(x.Address, host, StringComparison.InvariantCultureIgnoreCase) && x.Port == port);
        }

        private HanaDatabaseEndpoint GetEndpointByAlias(string alias)
        {
            // Alias compares ordinal case-insensitively; the first match wins.
            return GetEndpoint(configuredConnections, x => string.Equals(x.Alias, alias, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Linear scan that returns the first endpoint satisfying predicate, or null when none does
        /// or the list is empty.
        /// </summary>
        private static HanaDatabaseEndpoint GetEndpoint(IReadOnlyList<HanaDatabaseEndpoint> source, Func<HanaDatabaseEndpoint, bool> predicate)
        {
            foreach (var x in source)
            {
                if (predicate(x))
                {
                    return x;
                }
            }

            return null;
        }
    }
}
