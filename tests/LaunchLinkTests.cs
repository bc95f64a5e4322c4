/*
 * Checks LaunchUriParser, which picks a plc link out of command-line arguments and parses it
 * against the endpoints from the application config. It also checks the reverse, rendering a
 * LaunchUriDefinition as plc and https links. Results depend on the config holding a "Local"
 * endpoint at localhost:8443.
 */
using System.Collections.Generic;
using Sap.Plc.Common.Utilities.Link;
using Sap.Plc.Common.Utilities.Settings;
using Sap.Plc.Common.Utilities.Settings.HanaConfiguration;
using Xunit;

namespace Sap.Plc.Common.Utilities.Tests
{
    public class LaunchLinkTests
    {
        private readonly LaunchUriParser parser = new LaunchUriParser(new PlcAppConfigProvider().GetEndpoints());

        [Fact]
        public void ParsesTheLinkAmongTheArgumentsAgainstTheConfiguredEndpoints()
        {
            // The link is found after the "-user u" argument pair.
            var link = this.parser.GetFirstLinkArg(new[] { "-user", "u", "plc://localhost:8443/openVersion?id=7&id=8&other=x" });

            Assert.True(this.parser.TryParse(link, out var definition));
            Assert.Equal("Local", definition.Endpoint.Alias);
            Assert.Equal(LaunchUriAction.OpenVersion, definition.Action);
            // Repeated id keys collect every value in order, and the unknown key "other" lands
            // under None.
            Assert.Equal(new[] { "7", "8" }, definition.GetParameterValues(QueryParameterName.Id));
            Assert.Equal(new[] { "x" }, definition.GetParameterValues(QueryParameterName.None));
            // The original text comes back unchanged, including "other", which ToString would
            // drop.
            Assert.Equal(link, definition.ToStringOriginalUri());
            Assert.True(this.parser.TryParse("plc://localhost:8443/openVersion?id=1,2&pid=3&a(=4", out var single));
            // A comma does not split a value, so "1,2" stays one entry. The extra keys do not fail
            // the parse.
            Assert.Equal(new[] { "1,2" }, single.GetParameterValues(QueryParameterName.Id));
        }

        [Fact]
        public void ReadsNoActionAsNoneAndAnUnknownOneAsUndefined()
        {
            // The host matches regardless of case, and an empty path gives action None with no
            // parameters.
            Assert.True(this.parser.TryParse("plc://LOCALHOST:8443/", out var none));
            Assert.Equal(LaunchUriAction.None, none.Action);
            Assert.Empty(none.Parameters);
            // An unknown action still parses, as Undefined, and a value with an empty key goes
            // under Unspecified.
            Assert.True(this.parser.TryParse("plc://localhost:8443/closeAll?=v", out var unknown));
            Assert.Equal(LaunchUriAction.Undefined, unknown.Action);
            Assert.Equal(new[] { "v" }, unknown.GetParameterValues(QueryParameterName.Unspecified));
        }

        [Fact]
        public void ANonLinkOrAnUnknownEndpointGivesFalse()
        {
            Assert.Null(this.parser.GetFirstLinkArg(new[] { "-user", "u" }));
            Assert.Null(this.parser.GetFirstLinkArg(null));
            Assert.False(this.parser.TryParse(null, out var definition));
            Assert.Null(definition);
            // The parse fails on a wrong scheme, a port that is not configured, a missing port, a
            // space in the host, and a key with an empty value.
            Assert.False(this.parser.TryParse("https://localhost:8443/openVersion", out _));
            Assert.False(this.parser.TryParse("plc://localhost:9999/openVersion", out _));
            Assert.False(this.parser.TryParse("plc://localhost/openVersion", out _));
            Assert.False(this.parser.TryParse("plc://local host:8443/", out _));
            Assert.False(this.parser.TryParse("plc://localhost:8443/openVersion?id=", out _));
        }

        [Fact]
        public void RendersLinksWithoutNoneAndUnspecifiedParameters()
        {
            var parameters = new List<QueryParameter>
            {
                new QueryParameter(QueryParameterName.Id, "a b&c"),
                new QueryParameter(QueryParameterName.None, "x"),
                new QueryParameter(QueryParameterName.Unspecified, "y"),
            };
            var definition = new LaunchUriDefinition(new HanaDatabaseEndpoint("Local", "localhost", 8443), LaunchUriAction.OpenVersion, parameters);
            definition.AddParameter(QueryParameterName.Id, "2");

            // None and Unspecified parameters are left out, and values are percent-escaped, so "a
            // b&c" becomes "a%20b%26c". AddParameter appends after the constructor's list.
            Assert.Equal("plc://localhost:8443/openVersion?id=a%20b%26c&id=2", definition.ToString());
            Assert.Equal("https://localhost:8443/openVersion?id=a%20b%26c&id=2", definition.ToStringHttps());
            Assert.Equal(new[] { "a b&c", "2" }, definition.GetParameterValues(QueryParameterName.Id));
            // With action None, the link ends at the slash after the port.
            Assert.Equal("plc://localhost:8443/", new LaunchUriDefinition(definition.Endpoint, LaunchUriAction.None).ToString());
        }
    }
}
