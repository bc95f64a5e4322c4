using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

using Sap.Plc.Common.Utilities.Extensions;
using Sap.Plc.Common.Utilities.Settings.HanaConfiguration;

namespace Sap.Plc.Common.Utilities.Link
{
    /// <summary>
    /// Holds an endpoint, action and query parameters and renders them as plc or https links.
    /// </summary>
    public class LaunchUriDefinition
    {
        /// <summary>
        ///     Gets the APU of the URI scheme for redirect PLC.
        /// </summary>
        public const string UriSchemePlc = "plc";

        /// <summary>
        ///     Gets the APU of the URI scheme for redirect HTTPS.
        /// </summary>
        public const string UriSchemeHttps = "https";

        /// <summary>
        ///     Gets the APU of the path delimiter for building the redirect/open URI.
        /// </summary>
        public const string UriPathDelimiter = "/";

        /// <summary>
        ///     Gets the APU of the parameter delimiter for building the redirect/open URI.
        /// </summary>
        public const char UriParameterDelimiter = '&';

        /// <summary>
        ///     Gets the APU of the parameter value delimiter for building the redirect/open URI.
        /// </summary>
        public const char UriParameterValueDelimiter = '=';

        private readonly string originalUri;
        private readonly List<QueryParameter> parameters = new List<QueryParameter>();

        public LaunchUriDefinition(
            HanaDatabaseEndpoint endpoint,
            LaunchUriAction action,
            List<QueryParameter> parameterNameValuePair = null,
            string uri = null)
        {
            endpoint.ThrowIfNull();

            this.Endpoint = endpoint;
            this.Action = action;
            if (parameterNameValuePair != null)
            {
                // A list supplied by the caller is used directly, not copied, so later changes
                // through either reference appear in Parameters.
                this.parameters = parameterNameValuePair;
            }

            // Parameters is a read-only view over the same list, so AddParameter stays visible
            // through it.
            this.Parameters = new ReadOnlyCollection<QueryParameter>(this.parameters);
            this.originalUri = uri;
        }

        /// <summary>
        ///     Gets the PLC endpoint.
        /// </summary>
        public HanaDatabaseEndpoint Endpoint { get; }

        /// <summary>
        ///     Gets the PLC action.
        /// </summary>
        public LaunchUriAction Action { get; }

        /// <summary>
        ///     Gets all query parameters inside the PLC uri.
        /// </summary>
        public IReadOnlyCollection<QueryParameter> Parameters { get; }

        /// <summary>
        ///     Adds a new parameter to the PLC Uri.
        /// </summary>
        /// <param name="name">
        ///     Parameter name.
        /// </param>
        /// <param name="value">
        ///     Parameter value.
        /// </param>
        public void AddParameter(QueryParameterName name, string value)
        {
            this.parameters.Add(new QueryParameter(name, value));
        }

        /// <summary>
        ///     Gets a parameter with a given name.
        /// </summary>
        /// <param name="name">
        ///     Parameter name.
        /// </param>
        /// <returns>
        ///     The enumeration with results.
        /// </returns>
        public IEnumerable<string> GetParameterValues(QueryParameterName name)
        {
            return this.Parameters.Where(p => p.Name == name).Select(p => p.Value);
        }

        public override string ToString()
        {
            var builder = this.BuildBaseUri();
            builder.Path = this.BuildAction();
            builder.Query = this.BuildQuery();
            return builder.ToString();
        }

        public string ToStringHttps()
        {
            var builder = this.BuildHttpsUri();
            builder.Path = this.BuildAction();
            builder.Query = this.BuildQuery();
            return builder.ToString();
        }

        /// <summary>
        /// Returns the uri passed at construction, or null, regardless of later added parameters.
        /// </summary>
        public string ToStringOriginalUri()
        {
            return this.originalUri;
        }

        private UriBuilder BuildBaseUri()
        {
            return new UriBuilder(UriSchemePlc, this.Endpoint.Address, this.Endpoint.Port);
        }

        private UriBuilder BuildHttpsUri()
        {
            return new UriBuilder(UriSchemeHttps, this.Endpoint.Address, this.Endpoint.Port);
        }

        private string BuildAction()
        {
            // None and Undefined produce an empty path, so the link holds only host and port.
            if (this.Action == LaunchUriAction.None || this.Action == LaunchUriAction.Undefined)
            {
                return string.Empty;
            }

            // E.g. an action named OpenVersion becomes path openVersion.
            return this.Action.ToStringInitialLowerCase();
        }

        private string BuildQuery()
        {
            if (!this.Parameters.Any())
            {
                return string.Empty;
            }

            var builder = new StringBuilder();
            foreach (var parameter in this.Parameters)
            {
                // None and Unspecified parameters are dropped from the query but still kept in
                // Parameters.
                if (parameter.Name == QueryParameterName.None || parameter.Name == QueryParameterName.Unspecified)
                {
                    continue;
                }

                // Delimiters are placed by builder length, so skipped parameters leave no empty
                // pair; e.g. two parameters yield a=1&b=x%20y.
                if (builder.Length != 0)
                {
                    builder.Append(UriParameterDelimiter);
                }

                builder.Append(parameter.Name.ToStringInitialLowerCase());
                builder.Append(UriParameterValueDelimiter);
                // Values are percent-escaped; names are not, since they come from the enum.
                builder.Append(Uri.EscapeDataString(parameter.Value));
            }

            return builder.ToString();
        }
    }
}
