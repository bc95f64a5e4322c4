using System;

namespace Sap.Plc.Common.Utilities.Communication.Net
{
    /// <summary>
    /// The https address of the remote server; a null or empty path is the server's root.
    /// </summary>
    public class HttpEndpoint
    {
        public HttpEndpoint(string address, int port, string path)
        {
            this.BaseAddress = new UriBuilder(Uri.UriSchemeHttps, address, port, path).Uri;
        }

        public Uri BaseAddress { get; }
    }
}
