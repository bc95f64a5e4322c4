/*
 * Copies one stream into another with a fixed-size buffer and reports the running byte total after
 * each write. HttpClientExtensions.DownloadAsync selects this overload by passing an
 * IProgress<long>.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Sap.Plc.Common.Utilities.Extensions
{
    public static class StreamExtensions
    {
        /// <summary>
        /// All checks run before any read, so a bad argument leaves both streams untouched;
        /// bufferSize must be at least 1.
        /// </summary>
        public static async Task CopyToAsync(this Stream source, Stream destination, int bufferSize, IProgress<long> progress = null, CancellationToken cancellationToken = default)
        {
            if (source is null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            if (!source.CanRead)
            {
                throw new ArgumentException("Has to be readable", nameof(source));
            }

            if (destination is null)
            {
                throw new ArgumentNullException(nameof(destination));
            }

            if (!destination.CanWrite)
            {
                throw new ArgumentException("Has to be writable", nameof(destination));
            }

            if (bufferSize <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(bufferSize));
            }

            var buffer = new byte[bufferSize];
            long totalBytesRead = 0;
            int bytesRead;
            // A read of 0 bytes marks the end of the source; a read may return fewer bytes than
            // the buffer holds, so only bytesRead bytes are written.
            while ((bytesRead = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) != 0)
            {
                await destination.WriteAsync(buffer, 0, bytesRead, cancellationToken).ConfigureAwait(false);
                totalBytesRead += bytesRead;
                // Reports cumulative totals, not chunk sizes: a 200000-byte source read in full
                // 81920-byte chunks reports 81920, 163840, then 200000.
                progress?.Report(totalBytesRead);
            }
        }
    }
}
