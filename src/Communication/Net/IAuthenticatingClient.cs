using Sap.Plc.Common.Utilities.Extensions;
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Sap.Plc.Common.Utilities.Communication.Net
{
    /// <summary>
    /// A client that signs in to the remote server, keeps its session and sends requests in it.
    /// </summary>
    public interface IAuthenticatingClient : IDisposable
    {
        SessionInfo Session { get; }

        TimeSpan Timeout { get; set; }

        Task AuthenticateAsync();

        Task<bool> VerifyAuthentication();

        Task<string> GetStringAsync(Uri requestUri);

        Task DownloadAsync(Uri requestUri, FileStream destination, IProgress<DownloadProgressData> progress, CancellationToken cancellationToken);

        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption = HttpCompletionOption.ResponseHeadersRead);

        Task LogoutAsync();
    }
}
