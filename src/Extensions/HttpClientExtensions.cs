/*
 * Streams an HTTP GET response body into a caller-supplied stream, optionally reporting progress.
 * DownloadAsync reads only the headers first, then copies the body either with the framework's
 * Stream.CopyToAsync or, when a progress sink and a content length are both available, with
 * StreamExtensions.CopyToAsync, whose running byte totals are turned into DownloadProgressData
 * reports.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Sap.Plc.Common.Utilities.Extensions
{
    public static class HttpClientExtensions
    {
        /// <summary>
        /// Buffer size in bytes used by both copy paths.
        /// </summary>
        private const int DefaultCopyBufferSize = 81920;

        public static async Task DownloadAsync(this HttpClient client, Uri requestUri, Stream destination,
            IProgress<DownloadProgressData> progress = null, CancellationToken cancellationToken = default)
        {
            // ResponseHeadersRead completes once headers arrive, so the body is streamed rather
            // than buffered in memory first.
            using (HttpResponseMessage response = await client
                       .GetAsync(requestUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                       .ConfigureAwait(false))
            {
                // Throws HttpRequestException on a non-success status, before anything is written
                // to destination.
                response.EnsureSuccessStatusCode();

                using (HttpContent content = response.Content)
                using (
                    Stream download = await content.ReadAsStreamAsync()
                        .ConfigureAwait(false)) // Get the http stream data
                {
                    long? contentLength = response.Content.Headers.ContentLength;

                    // A percentage needs the total size, so without a Content-Length header the
                    // copy runs without progress even when a sink was given.
                    if (progress is null || !contentLength.HasValue)
                    {
                        // Reading and writing stream and saving at destination path
                        await download.CopyToAsync(destination, DefaultCopyBufferSize, cancellationToken)
                            .ConfigureAwait(false);
                    }
                    else
                    {
                        // Record the progress percentage and report it
                        var progressWrapper = new Progress<long>(totalBytes =>
                            progress.Report(new DownloadProgressData(
                                (int)((totalBytes * 100) / contentLength.Value),
                                totalBytes,
                                contentLength.Value,
                                requestUri.OriginalString)));

                        // Reading and writing stream and saving at destination path with progress reporting
                        await download.CopyToAsync(destination, DefaultCopyBufferSize, progressWrapper, cancellationToken)
                            .ConfigureAwait(false);
                    }
                }
            }
        }
    }
}
