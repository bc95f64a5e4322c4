/*
 * Immutable snapshot of one download progress report, built by HttpClientExtensions.DownloadAsync
 * each time the copy loop reports a new running byte total.
 */
namespace Sap.Plc.Common.Utilities.Extensions
{
    public struct DownloadProgressData
    {
        public DownloadProgressData(int progressPercentage, long bytesReceived, long totalBytesToReceive, string downloadAddress)
        {
            ProgressPercentage = progressPercentage;
            BytesReceived = bytesReceived;
            TotalBytesToReceive = totalBytesToReceive;
            DownloadAddress = downloadAddress;
        }

        /// <summary>
        /// Whole percent, truncated: 500 of 2000 bytes gives 25.
        /// </summary>
        public int ProgressPercentage { get; }

        public long BytesReceived { get; }

        public long TotalBytesToReceive { get; }

        /// <summary>
        /// The request URI exactly as the caller wrote it (its OriginalString).
        /// </summary>
        public string DownloadAddress { get; }
    }
}
