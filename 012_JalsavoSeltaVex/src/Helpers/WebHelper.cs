using System.IO;
using System.Net.Http.Headers;

namespace Jalsavo.SeltaVex.Helpers
{
    /// <summary>
    /// Contains helper methods for web related operations.
    /// </summary>
    public static class WebHelper
    {
        /// <summary>
        /// Sends a file to a server.
        /// </summary>
        /// <param name="filepath">Filepath of the file to send.</param>
        /// <param name="inputName">Name of the field.</param>
        /// <param name="url">URL of the server API/action.</param>
        /// <returns>Returns the response message from the server.</returns>
        public static async Task<HttpResponseMessage> SendFile(string filepath, string inputName, string url)
        {
            using (var client = new HttpClient())
            {
                using (var formData = new MultipartFormDataContent())
                {
                    // Await this as this task has the file locked after finishing.
                    await using (var fileStream = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        using (var binReader = new BinaryReader(fileStream))
                        {
                            // The whole file is read into memory; the cast to int limits this to
                            // files under 2 GB, and larger lengths overflow the cast.
                            var fileData = binReader.ReadBytes((int)fileStream.Length);
                            var content = new ByteArrayContent(fileData);
                            // Each part is labelled multipart/form-data rather than a type
                            // matching the file contents.
                            content.Headers.ContentType = MediaTypeHeaderValue.Parse("multipart/form-data");
                            formData.Add(content, inputName, Path.GetFileName(filepath));
                        }
                    }

                    // The file stream is already closed here, so the file is not held open while
                    // the upload runs.
                    return await client.PostAsync(url, formData);
                }
            }
        }

        /// <summary>
        /// Sends a set of files to a server.
        /// </summary>
        /// <param name="files">Sets of filepaths of the files to send.</param>
        /// <param name="inputName">Name of the field.</param>
        /// <param name="url">URL of the server API/action.</param>
        /// <returns>Returns the response message from the server.</returns>
        public static async Task<HttpResponseMessage> SendFiles(IEnumerable<string> files, string inputName, string url)
        {
            using (var client = new HttpClient())
            {
                using (var formData = new MultipartFormDataContent())
                {
                    // Starts at -1 so the first existing file gets index 0; skipped paths consume
                    // no index, so field names stay consecutive.
                    var index = -1;
                    foreach (var filePath in files)
                    {
                        // Paths that do not exist are silently skipped; if none exist, an empty
                        // form is still posted.
                        if (File.Exists(filePath))
                        {
                            index++;

                            // Await this as this task has the file locked after finishing.
                            await using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                using (var binReader = new BinaryReader(fileStream))
                                {
                                    var fileData = binReader.ReadBytes((int)fileStream.Length);
                                    var content = new ByteArrayContent(fileData);
                                    content.Headers.ContentType = MediaTypeHeaderValue.Parse("multipart/form-data");
                                    // Field names are inputName plus the index, e.g. "file0",
                                    // "file1" for inputName "file".
                                    formData.Add(content, $"{inputName}{index}", Path.GetFileName(filePath));
                                }
                            }
                        }
                    }

                    return await client.PostAsync(url, formData);
                }
            }
        }

        /// <summary>
        /// Downloads a file from <paramref name="url"/> and saves it to <paramref name="destinationFilePath"/>.
        /// </summary>
        ///
        /// <param name="url">Url to download from.</param>
        /// <param name="destinationFilePath">Path to save to (file will be overwritten).</param>
        /// <param name="overwrite">If true, overwrite existing file (if any).</param>
        /// <param name="headers">
        /// Optional request headers (added per-call because HttpClient does not allow per-request headers).
        /// Example: Add("Cache-Control", "no-cache")
        /// </param>
        /// <param name="timeout">Optional timeout override for this download. If null, uses default HttpClient timeout.</param>
        /// <param name="progress">
        /// Optional progress callback receiving (bytesReadSoFar, totalBytesOrNullIfUnknown).
        /// </param>
        /// <param name="ct">Optional cancellation token.</param>
        /// <returns>Path of the downloaded file.</returns>
        public static async Task<string> DownloadFile(
            string url,
            string destinationFilePath,
            bool overwrite = false,
            IDictionary<string, string>? headers = null,
            TimeSpan? timeout = null,
            IProgress<(long BytesRead, long? TotalBytes)>? progress = null,
            CancellationToken ct = default)
        {
            // A bare file name yields an empty directory, so no directory is created and the path
            // is resolved against the current directory.
            var directory = Path.GetDirectoryName(destinationFilePath);
            
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            // The existing file is deleted before the request is sent, so a failed download still
            // leaves no file behind when overwriting.
            if (File.Exists(destinationFilePath))
            {
                if (!overwrite)
                    throw new IOException($"Destination file already exists: {destinationFilePath}");
                
                File.Delete(destinationFilePath);
            }

            using var client = new HttpClient();

            if (timeout.HasValue)
                client.Timeout = timeout.Value;

            // Per-call headers
            if (headers is not null)
            {
                foreach (var kvp in headers)
                {
                    // Removing first makes the given value replace any default header of the same
                    // name instead of being appended.
                    client.DefaultRequestHeaders.Remove(kvp.Key);
                    // Added without validation so any header name and value are sent as given.
                    client.DefaultRequestHeaders.TryAddWithoutValidation(kvp.Key, kvp.Value);
                }
            }

            // ResponseHeadersRead returns once headers arrive, letting the body stream to disk
            // instead of being buffered whole in memory.
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            // Throws on a non-success status before the destination file is created.
            response.EnsureSuccessStatusCode();

            var contentLength = response.Content.Headers.ContentLength; // may be null
            await using var network = await response.Content.ReadAsStreamAsync(ct);
            // FileMode.Create truncates, and FileShare.Read lets others read the partial file
            // during the download.
            await using var file = new FileStream(
                destinationFilePath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.Read,
                bufferSize: 81920,
                useAsync: true);

            var buffer = new byte[81920];
            long totalRead = 0;

            while (true)
            {
                var read = await network.ReadAsync(buffer, ct);
                // A read of zero marks the end of the stream.
                if (read <= 0)
                    break;

                await file.WriteAsync(buffer.AsMemory(0, read), ct);
                totalRead += read;
                // Total is null when the server sends no Content-Length, so progress can then
                // report bytes read but no percentage.
                progress?.Report((totalRead, contentLength));
            }

            return destinationFilePath;
        }

        /// <summary>
        /// Downloads a file from <paramref name="url"/> and returns the raw bytes.
        /// </summary>
        ///
        /// <param name="url">Url to download from.</param>
        /// <param name="headers">
        /// Optional request headers (added per-call because HttpClient does not allow per-request headers).
        /// Example: Add("Cache-Control", "no-cache")
        /// </param>
        /// <param name="timeout">Optional timeout override for this download. If null, uses default HttpClient timeout.</param>
        /// <param name="progress">
        /// Optional progress callback receiving (bytesReadSoFar, totalBytesOrNullIfUnknown).
        /// </param>
        /// <param name="ct">Optional cancellation token.</param>
        /// <returns>The downloaded file bytes.</returns>
        public static async Task<byte[]> DownloadFileBytes(
            string url,
            IDictionary<string, string>? headers = null,
            TimeSpan? timeout = null,
            IProgress<(long BytesRead, long? TotalBytes)>? progress = null,
            CancellationToken ct = default)
        {
            using var client = new HttpClient();

            if (timeout.HasValue)
                client.Timeout = timeout.Value;

            // Per-call headers
            if (headers is not null)
            {
                foreach (var kvp in headers)
                {
                    client.DefaultRequestHeaders.Remove(kvp.Key);
                    client.DefaultRequestHeaders.TryAddWithoutValidation(kvp.Key, kvp.Value);
                }
            }

            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();

            var contentLength = response.Content.Headers.ContentLength; // may be null
            await using var network = await response.Content.ReadAsStreamAsync(ct);
            // Presizes the buffer only when the length is known and fits in an int; otherwise it
            // starts empty and grows.
            using var ms = new MemoryStream(contentLength is > 0 and <= int.MaxValue ? (int)contentLength.Value : 0);

            var buffer = new byte[81920];
            long totalRead = 0;
            int read;

            while ((read = await network.ReadAsync(buffer, ct)) > 0)
            {
                ms.Write(buffer, 0, read);
                totalRead += read;
                progress?.Report((totalRead, contentLength));
            }

            return ms.ToArray();
        }
    }
}
