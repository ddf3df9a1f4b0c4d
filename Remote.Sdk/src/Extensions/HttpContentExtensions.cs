using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Remote.Sdk.Extensions
{
    public static class HttpContentExtensions
    {
        /// <summary>
        ///     Downloads a file via an instance of HttpContent
        /// </summary>
        /// <param name="content"> The HttpContent. </param>
        /// <param name="progress">
        ///     An optional Action{long}. It receives the number of bytes downloaded so far.
        /// </param>
        /// <param name="cancellationToken"> A CancellationToken. Linked to all async operations. </param>
        /// <returns>
        ///     The file path to the otherwise temporary file which was downloaded.
        /// </returns>
        public static async Task<string> DownloadToFile(
            this HttpContent content, Action<long> progress,
            CancellationToken cancellationToken)
        {
            if (content == null)
            {
                throw new ArgumentNullException(nameof(content));
            }

            // Get the file name from content's headers:
            var contentDisposition = content.Headers.ContentDisposition?.ToString();
            if (!string.IsNullOrEmpty(contentDisposition))
            {
                // Group 1 takes either a quoted value, matched by the same quote character through
                // backreference 2, or everything up to the next semicolon or newline.
                var regexMatch = Regex.Match(contentDisposition, @"filename[^;\n=]*=((['""]).*?\2|[^;\n]*)");
                if (regexMatch.Groups.Count >= 3)
                {
                    // Quotes are stripped and GetFileName keeps only the last path segment, so a
                    // header value carrying directory parts cannot place the file outside the temp
                    // folder.
                    contentDisposition = Path.GetFileName(regexMatch.Groups[1].Value.Replace("\"", string.Empty));
                }
            }
            else
            {
                contentDisposition = Path.GetRandomFileName();
            }

            // Catches a header that yielded an empty file name; with no match the whole header
            // string is kept and passed on as is.
            if (string.IsNullOrEmpty(contentDisposition))
            {
                contentDisposition = Path.GetRandomFileName();
            }

            // Generate a new file path in the user's temp directory:
            var downloadedFilePath = Path.Combine(Path.GetTempPath(), contentDisposition);

            // ContentLength is null when the server sends no length, and then the completeness
            // checks below are skipped.
            var contentLength = content.Headers?.ContentLength;
            using (var download = await content.ReadAsStreamAsync().ConfigureAwait(false))
            {
                // FileMode.Create overwrites a temp file of the same name from an earlier
                // download.
                using (var fileStream = new FileStream(downloadedFilePath, FileMode.Create, FileAccess.Write,
                    FileShare.None))
                {
                    if (progress == null)
                    {
                        await download.CopyToAsync(fileStream, 81920, cancellationToken);
                        // A shorter file than the announced length means the stream ended early.
                        // The partial file is left on disk when this throws.
                        if (contentLength.HasValue && fileStream.Length < contentLength)
                        {
                            throw new InvalidDataException("Download not completed!");
                        }

                        return downloadedFilePath;
                    }

                    // With progress, the copy is done by hand in 4096-byte chunks so the callback
                    // can fire after every write.
                    var buffer = new byte[4096];
                    long totalBytesRead = 0;

                    while (await download.ReadAsync(buffer, 0, buffer.Length, cancellationToken) is var bytesRead
                        && bytesRead != 0)
                    {
                        // Throws even when the last read returned data, so a cancellation that
                        // arrives after that read discards the chunk.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            throw new OperationCanceledException("Download was canceled.");
                        }

                        await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                        totalBytesRead += bytesRead;
                        // Receives the running total, not the chunk size: for example 4096, 8192,
                        // then 10000 for a 10000-byte body.
                        progress(totalBytesRead);
                    }

                    if (contentLength.HasValue && fileStream.Length < contentLength)
                    {
                        throw new InvalidDataException("Download not completed!");
                    }

                    return downloadedFilePath;
                }
            }
        }
    }

}
