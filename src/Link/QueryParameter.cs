/*
 * A typed name paired with a non-blank string value taken from a link's query string.
 */
using Sap.Plc.Common.Utilities.Extensions;

namespace Sap.Plc.Common.Utilities.Link
{
    public class QueryParameter
    {
        public QueryParameterName Name { get; }

        public string Value { get; }

        public QueryParameter(QueryParameterName name, string value)
        {
            // Throws ArgumentException for null, empty or whitespace values;
            // LaunchUriParser.TryParse catches it and rejects the link.
            value.ThrowIfNullOrWhiteSpace(nameof(value));

            Name = name;
            Value = value;
        }
    }
}
