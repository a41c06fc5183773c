using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using Jalsavo.Sdk.Devices.Tams.Business.Harvest.Contracts;

namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest;

/// <summary>
/// The client for the instrument's harvest API. Connection failures are retried
/// with backoff. A <c>503</c> means the instrument is measuring, and the client
/// waits it out. A transfer that breaks off is resumed from the bytes already
/// received.
/// </summary>
public sealed class TamsInstrumentClient
{
    /// <summary>
    /// A transfer that broke off in the middle of a file. It is caught and retried
    /// inside <see cref="DownloadAsync"/>, and every retry counts against
    /// <see cref="TamsRetryPolicy.MaxConnectionAttempts"/>.
    /// </summary>
    private sealed class TransferInterruptedException : Exception
    {
        public TransferInterruptedException(Exception inner) : base(inner.Message, inner)
        {
        }
    }

    /// <summary>
    /// Where the bytes of a download go: a <c>.part</c> file on disk or a buffer
    /// in memory.
    /// </summary>
    private interface IDownloadTarget
    {
        long Length { get; }

        void Reset();

        Task<uint> ChecksumAsync(CancellationToken cancellationToken);

        Stream Open(bool append);
    }

    /// <summary>
    /// A <c>.part</c> file. A resumed transfer appends to it.
    /// </summary>
    private sealed class PartFileTarget : IDownloadTarget
    {
        private readonly string _path;

        public PartFileTarget(string partPath) => _path = partPath;

        /// <summary>
        /// A missing part file counts as zero bytes, so the first attempt is not a resume.
        /// </summary>
        public long Length => File.Exists(_path) ? new FileInfo(_path).Length : 0;

        public void Reset() => File.Delete(_path);

        public Task<uint> ChecksumAsync(CancellationToken cancellationToken) =>
            Crc32.ComputeFileAsync(_path, cancellationToken);

        public Stream Open(bool append)
        {
            // The folder is created on each open, so the part file's folder does not have to exist
            // beforehand.
            _ = Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            return new FileStream(
                _path,
                append ? FileMode.Append : FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                81920,
                useAsync: true);
        }
    }

    /// <summary>
    /// A buffer in memory. A resumed transfer appends to it.
    /// </summary>
    private sealed class MemoryTarget : IDownloadTarget
    {
        private readonly MemoryStream _memory;

        public MemoryTarget(MemoryStream memory) => _memory = memory;

        public long Length => _memory.Length;

        public void Reset() => _memory.SetLength(0);

        public async Task<uint> ChecksumAsync(CancellationToken cancellationToken)
        {
            // The checksum reads from the start of the buffer and leaves the position at its end;
            // Open seeks to the end again before appending.
            _memory.Position = 0;
            return await Crc32.ComputeStreamAsync(_memory, cancellationToken);
        }

        public Stream Open(bool append)
        {
            if (!append)
            {
                _memory.SetLength(0);
            }

            _ = _memory.Seek(0, SeekOrigin.End);
            // The wrapper keeps the caller's MemoryStream open when DownloadOnceAsync disposes the
            // output, since the caller owns it.
            return new NonClosingStream(_memory);
        }
    }

    /// <summary>
    /// Lets one transfer write into <see cref="MemoryTarget"/>'s buffer without
    /// the buffer being disposed when the transfer's stream is.
    /// </summary>
    private sealed class NonClosingStream : Stream
    {
        private readonly Stream _inner;

        public NonClosingStream(Stream inner)
        {
            _inner = inner;
        }

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => _inner.Length;

        public override long Position
        {
            get => _inner.Position;
            set => throw new NotSupportedException();
        }

        public override void Flush() => _inner.Flush();

        public override int Read(byte[] buffer, int offset, int count) =>
            throw new NotSupportedException();

        public override long Seek(long offset, SeekOrigin origin) =>
            throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) =>
            _inner.Write(buffer, offset, count);

        public override ValueTask WriteAsync(
            ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) =>
            _inner.WriteAsync(buffer, cancellationToken);
    }

    private static readonly JsonSerializerOptions JsonOptions = new();

    private readonly HttpClient _httpClient;
    private readonly TamsRetryPolicy _policy;
    private long _lastContact;

    public TamsInstrumentClient(HttpClient httpClient, string address, TamsRetryPolicy policy)
    {
        _httpClient = httpClient;
        _policy = policy;
        BaseUri = ParseAddress(address);
        // Silence is counted from construction, so a client that has never reached the instrument
        // still gives up after GiveUpAfterSilence.
        _lastContact = policy.Time.GetTimestamp();
    }

    /// <summary>
    /// The instrument's address, normalised: http, the host, and the port. Every
    /// request path is resolved against this.
    /// </summary>
    public Uri BaseUri { get; }

    /// <summary>Told about each retry. Optional.</summary>
    public Action<string>? RetryObserver { get; set; }

    /// <summary>
    /// Normalises the address a user typed. Accepts a bare host (<c>192.168.1.50</c>),
    /// a host with a port, or a full <c>http://</c> URL.
    /// </summary>
    public static Uri ParseAddress(string address)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            throw InvalidAddress(address);
        }

        string candidate = address.Trim();
        if (!candidate.Contains("://", StringComparison.Ordinal))
        {
            candidate = "http://" + candidate;
        }

        // A trailing path, query or fragment is not part of an instrument
        // address, so it is refused rather than ignored.
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out Uri? uri)
            || uri.Scheme != Uri.UriSchemeHttp
            || string.IsNullOrEmpty(uri.Host)
            || uri.AbsolutePath != "/"
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment)
            || !string.IsNullOrEmpty(uri.UserInfo))
        {
            throw InvalidAddress(address);
        }

        // A Builder rather than "{scheme}://{host}:{port}": an IPv6 literal, if
        // it ever arrives here, needs its brackets back.
        return new UriBuilder(Uri.UriSchemeHttp, uri.Host, uri.Port).Uri;
    }

    /// <summary>
    /// <see cref="BaseUri"/> with only its host replaced; the port is kept.
    /// </summary>
    public string AddressForHost(string host) => new UriBuilder(
        Uri.UriSchemeHttp, host, BaseUri.Port).Uri.ToString();

    public async Task<TamsDeviceInfo> GetDeviceAsync(CancellationToken cancellationToken)
    {
        TamsDeviceInfo device = await GetJsonAsync<TamsDeviceInfo>("device", cancellationToken);
        // The addresses the instrument reports for its interfaces are recorded against the host
        // this client was given.
        TamsInstrumentClientFactory.RememberAddresses(
            BaseUri.Host, device.Interfaces.Select(networkInterface => networkInterface.Ip));
        return device;
    }

    public Task<JsonElement> GetLicenceAsync(CancellationToken cancellationToken) =>
        GetJsonAsync<JsonElement>("licence", cancellationToken);

    /// <summary>
    /// The index a harvest starts from.
    /// </summary>
    public Task<TamsManifest> GetManifestAsync(CancellationToken cancellationToken) =>
        GetJsonAsync<TamsManifest>("manifest", cancellationToken);

    /// <summary>
    /// The raw body of <c>/bundle/{measId}</c>, exactly as served. It is read
    /// in full and checked to be valid JSON.
    /// </summary>
    public async Task<string> GetBundleJsonAsync(string measId, CancellationToken cancellationToken)
    {
        string path = $"bundle/{Uri.EscapeDataString(measId)}";
        using HttpResponseMessage response = await SendAsync(
            () => new HttpRequestMessage(HttpMethod.Get, Resolve(path)),
            HttpCompletionOption.ResponseContentRead,
            retryTransport: true,
            cancellationToken);

        await EnsureSuccessAsync(response, path, cancellationToken);
        string body = await response.Content.ReadAsStringAsync(cancellationToken);

        // Checked here so a malformed answer is reported as what it is, rather
        // than as an exception from whichever caller deserialises it first.
        try
        {
            using JsonDocument _ = JsonDocument.Parse(body);
        }
        catch (JsonException exception)
        {
            throw new TamsInstrumentException(
                TamsErrorKind.ProtocolError,
                $"The instrument sent an unreadable answer to /{path}.",
                (int)response.StatusCode,
                body,
                exception);
        }

        return body;
    }

    /// <summary>
    /// Downloads one file into a <c>.part</c> named by the caller, resuming from
    /// whatever is already there, and returns the CRC-32 of the whole file.
    ///
    /// <paramref name="onBytesReceived"/> is reported for every chunk actually
    /// read off the wire. A resume reports only the tail it fetched.
    /// </summary>
    public Task<uint> DownloadFileAsync(
        string measId,
        string fileName,
        string partPath,
        long expectedSize,
        Action<long>? onBytesReceived,
        CancellationToken cancellationToken)
    {
        return DownloadAsync(
            measId, fileName, new PartFileTarget(partPath), expectedSize, onBytesReceived, cancellationToken);
    }

    /// <summary>
    /// Downloads one file into <paramref name="target"/>, resuming from whatever
    /// is already there, and returns the CRC-32 of the whole file.
    /// <paramref name="target"/> keeps exactly the bytes that were received and
    /// is disposed by the caller.
    /// </summary>
    public Task<uint> DownloadFileAsync(
        string measId,
        string fileName,
        MemoryStream target,
        long expectedSize,
        Action<long>? onBytesReceived,
        CancellationToken cancellationToken)
    {
        return DownloadAsync(
            measId, fileName, new MemoryTarget(target), expectedSize, onBytesReceived, cancellationToken);
    }

    /// <summary>
    /// The retry loop for broken transfers, shared by the part-file and in-memory
    /// callers above.
    /// </summary>
    private async Task<uint> DownloadAsync(
        string measId,
        string fileName,
        IDownloadTarget target,
        long expectedSize,
        Action<long>? onBytesReceived,
        CancellationToken cancellationToken)
    {
        int failures = 0;
        TimeSpan backoff = _policy.InitialBackoff;

        while (true)
        {
            try
            {
                return await DownloadOnceAsync(
                    measId, fileName, target, expectedSize, onBytesReceived, cancellationToken);
            }
            catch (TransferInterruptedException interrupted)
                when (!cancellationToken.IsCancellationRequested)
            {
                // The failures counted here are separate from the connection retries inside
                // SendAsync. Each resume begins a fresh SendAsync with its own counters, and the
                // backoff here grows across the resumes.
                failures++;
                // With no MaxConnectionAttempts set, broken transfers are retried until the
                // silence limit in GiveUpIfSilent or cancellation ends them. With a limit of 3,
                // the third break throws.
                if (_policy.MaxConnectionAttempts is { } maxAttempts && failures >= maxAttempts)
                {
                    throw new TamsInstrumentException(
                        TamsErrorKind.DeviceNotReachable,
                        $"The transfer of {measId}/{fileName} from {BaseUri.Authority} kept breaking off.",
                        cause: interrupted.InnerException);
                }

                // InnerException is always set here, because TransferInterruptedException is only
                // built around a caught exception.
                GiveUpIfSilent(interrupted.InnerException!);
                Notify($"Transfer of {fileName} interrupted ({interrupted.InnerException?.Message}); "
                       + $"resuming in {backoff.TotalSeconds:0} s.");
                await WaitBeforeRetry(backoff, cancellationToken);
                backoff = NextBackoff(backoff);
            }
        }
    }

    /// <summary>
    /// Deletes the given files as one batch.
    ///
    /// Every answer comes back as data rather than an exception: whether a
    /// failed batch may be retried is the caller's decision.
    /// </summary>
    public async Task<TamsBatchDeleteResponse> DeleteBatchAsync(
        int batch,
        IReadOnlyList<TamsFileProof> files,
        CancellationToken cancellationToken)
    {
        string path = $"batch/{batch}";
        // The anonymous object serialises as a single property named "files", with the default
        // options in JsonOptions.
        string body = JsonSerializer.Serialize(new { files }, JsonOptions);

        using HttpResponseMessage response = await SendAsync(
            () => new HttpRequestMessage(HttpMethod.Delete, Resolve(path))
            {
                Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json"),
            },
            HttpCompletionOption.ResponseContentRead,
            retryTransport: false,
            cancellationToken);

        string responseBody = await ReadBodyAsync(response, cancellationToken);
        return new TamsBatchDeleteResponse(
            (int)response.StatusCode,
            TryDeserialize<TamsBatchDeleteBody>(responseBody),
            TryDeserialize<TamsErrorBody>(responseBody),
            responseBody);
    }

    /// <summary>
    /// One attempt at a file: the rest of it is requested from whatever
    /// <paramref name="target"/> already holds, and written to it chunk by chunk.
    /// A break in the transfer is carried to the caller as
    /// <see cref="TransferInterruptedException"/>. Whatever is already in the
    /// target is folded into the CRC, so the return value covers the whole file.
    /// </summary>
    private async Task<uint> DownloadOnceAsync(
        string measId,
        string fileName,
        IDownloadTarget target,
        long expectedSize,
        Action<long>? onBytesReceived,
        CancellationToken cancellationToken)
    {
        // A target that already holds more than the file's expected size is emptied first, since
        // no tail could be fetched for it; a length equal to the size is treated as complete
        // without a request.
        long have = target.Length;

        if (have > expectedSize)
        {
            // More bytes than the file has: they cannot belong to it.
            target.Reset();
            have = 0;
        }

        // The "expectedSize > 0" guard keeps an empty file from counting as already complete, so a
        // zero-byte file is still requested, and an empty target is opened and created on disk.
        if (have == expectedSize && expectedSize > 0)
        {
            // Everything is already here.
            return await target.ChecksumAsync(cancellationToken);
        }

        string path = $"bundle/{Uri.EscapeDataString(measId)}/{Uri.EscapeDataString(fileName)}";
        using HttpResponseMessage response = await SendAsync(
            () =>
            {
                var request = new HttpRequestMessage(HttpMethod.Get, Resolve(path));
                if (have > 0)
                {
                    // The open-ended range asks for everything from byte "have" to the end of the
                    // file.
                    request.Headers.Range = new RangeHeaderValue(have, null);
                }

                return request;
            },
            HttpCompletionOption.ResponseHeadersRead,
            retryTransport: true,
            cancellationToken);

        await EnsureSuccessAsync(response, path, cancellationToken);

        // Append only when the instrument honoured the Range request with a 206. A 200 to a ranged
        // request carries the whole file from its start, so the target is overwritten and the CRC
        // starts again from zero.
        bool append = have > 0 && response.StatusCode == HttpStatusCode.PartialContent;
        // The CRC of the bytes already held is taken before the target is opened for writing, so
        // the running sum continues from the part that was there. For example, 4 MiB already held
        // of a 10 MiB file: the sum starts from the checksum of those 4 MiB and the remaining 6
        // MiB are folded into it.
        uint crc = append ? await target.ChecksumAsync(cancellationToken) : 0;
        Stream output = target.Open(append);
        try
        {
            Stream source;
            try
            {
                source = await response.Content.ReadAsStreamAsync(cancellationToken);
            }
            catch (Exception exception) when (IsTransportFailure(exception, cancellationToken))
            {
                throw new TransferInterruptedException(exception);
            }

            await using (source)
            {
                var buffer = new byte[256 * 1024];
                while (true)
                {
                    int read;

                    // Each read has its own timeout, so a stalled connection is
                    // noticed even in the middle of a long transfer.
                    using (CancellationTokenSource readTimeout =
                           CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                    {
                        // The linked source is cancelled by the timeout or by the caller. A
                        // cancellation that the caller did not request counts as a transport
                        // failure, so a stalled read becomes a TransferInterruptedException and is
                        // resumed rather than ending the download.
                        readTimeout.CancelAfter(_policy.ReadTimeout);
                        try
                        {
                            read = await source.ReadAsync(buffer.AsMemory(), readTimeout.Token);
                        }
                        catch (Exception exception) when (IsTransportFailure(exception, cancellationToken))
                        {
                            throw new TransferInterruptedException(exception);
                        }
                    }

                    if (read == 0)
                    {
                        break;
                    }

                    // Contact is recorded only when bytes actually arrive, so a connection that
                    // opens but then stalls still adds to the silence that GiveUpIfSilent
                    // measures.
                    Touch();
                    // The bytes are written before they are folded into the CRC and reported, so
                    // the returned checksum never covers bytes that are missing from the target.
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);

                    // CRC-32 runs in the same pass as the download, folded into
                    // the running sum chunk by chunk. On a resume the sum starts
                    // from the checksum of the bytes already there.
                    crc = Crc32.Append(crc, buffer.AsSpan(0, read));
                    onBytesReceived?.Invoke(read);
                }
            }

            return crc;
        }
        finally
        {
            // The output is disposed on every path, including a thrown
            // TransferInterruptedException, so a part file is flushed and released before the next
            // attempt reopens it in append mode.
            await output.DisposeAsync();
        }
    }

    private async Task<T> GetJsonAsync<T>(string path, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await SendAsync(
            () => new HttpRequestMessage(HttpMethod.Get, Resolve(path)),
            HttpCompletionOption.ResponseContentRead,
            retryTransport: true,
            cancellationToken);

        await EnsureSuccessAsync(response, path, cancellationToken);
        string body = await response.Content.ReadAsStringAsync(cancellationToken);

        try
        {
            return JsonSerializer.Deserialize<T>(body, JsonOptions)
                   ?? throw new JsonException("Empty JSON document.");
        }
        catch (JsonException exception)
        {
            throw new TamsInstrumentException(
                TamsErrorKind.ProtocolError,
                $"The instrument sent an unreadable answer to /{path}.",
                (int)response.StatusCode,
                body,
                exception);
        }
    }

    /// <summary>
    /// The retry loop of one request. Connection failures are retried with
    /// backoff, a 503 is waited out for as long as the instrument advises, and
    /// server errors are retried up to the policy's limit; any other answer is
    /// returned as it is. <paramref name="retryTransport"/> switches off the
    /// retries of connection failures and server errors.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        Func<HttpRequestMessage> createRequest,
        HttpCompletionOption completion,
        bool retryTransport,
        CancellationToken cancellationToken)
    {
        // Connection failures and server errors have separate counters. A 503 is counted by
        // neither, so waits for a busy instrument are never limited here; only cancellation ends
        // them.
        int connectionFailures = 0;
        int serverErrors = 0;
        TimeSpan backoff = _policy.InitialBackoff;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            HttpResponseMessage response;
            // A fresh request is built on every pass because an HttpRequestMessage cannot be sent
            // twice. The request is disposed as soon as the send returns or throws.
            using (HttpRequestMessage request = createRequest())
            {
                // One instrument per call, so nothing has to be returned to the
                // shared connection pool afterwards.
                request.Headers.ConnectionClose = true;

                if (_policy.ConnectTimeout is { } connectTimeout)
                {
                    request.Options.Set(TamsInstrumentClientFactory.ConnectTimeoutOption, connectTimeout);
                }

                try
                {
                    response = await _httpClient.SendAsync(request, completion, cancellationToken);
                }
                catch (Exception exception) when (IsTransportFailure(exception, cancellationToken))
                {
                    connectionFailures++;
                    // With no MaxConnectionAttempts set, connection failures are retried without
                    // limit, subject to the silence limit. With retryTransport false, the first
                    // failure throws at once.
                    if (retryTransport
                        && (_policy.MaxConnectionAttempts is not { } maxAttempts
                            || connectionFailures < maxAttempts))
                    {
                        GiveUpIfSilent(exception);
                        Notify($"Instrument at {BaseUri.Authority} not reachable ({exception.Message}); "
                               + $"retrying in {backoff.TotalSeconds:0} s.");
                        await WaitBeforeRetry(backoff, cancellationToken);
                        backoff = NextBackoff(backoff);
                        continue;
                    }

                    throw ConnectionFailed($"The instrument at {BaseUri.Authority} could not be reached.", exception);
                }
            }

            // Any HTTP answer, including a 503 or an error status, counts as contact with the
            // instrument and resets the silence measured by GiveUpIfSilent.
            Touch();

            if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
            {
                // The instrument is measuring: wait as long as it advises, or
                // the policy's default delay, and ask again.
                TimeSpan busyDelay = RetryAfter(response) ?? _policy.DefaultBusyDelay;
                // The 503 response is disposed before the wait so that its connection is not held
                // for the whole delay.
                response.Dispose();
                Notify($"Instrument is measuring; retrying in {busyDelay.TotalSeconds:0} s.");
                await _policy.Delay(busyDelay, cancellationToken);
                continue;
            }

            // Without retryTransport, every status other than 503 is returned as it is, including
            // 5xx, which lets DeleteBatchAsync report server errors as data.
            if (!retryTransport || (int)response.StatusCode < 500)
            {
                return response;
            }

            serverErrors++;
            // After MaxServerErrorAttempts server errors, the last 5xx response is returned rather
            // than thrown, and the caller's EnsureSuccessAsync turns it into an error. With a
            // limit of 3, the third 5xx is returned.
            if (serverErrors >= _policy.MaxServerErrorAttempts)
            {
                return response;
            }

            Notify($"Instrument answered {(int)response.StatusCode}; retrying in {backoff.TotalSeconds:0} s.");
            response.Dispose();
            await _policy.Delay(backoff, cancellationToken);
            backoff = NextBackoff(backoff);
        }
    }

    /// <summary>Throws with the instrument's error message when the answer is not a success.</summary>
    private static async Task EnsureSuccessAsync(
        HttpResponseMessage response, string path, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        string body = await ReadBodyAsync(response, cancellationToken);
        // The instrument's own error text is preferred; when the body is empty or not an error
        // object, the HTTP reason phrase is used.
        string? message = TryDeserialize<TamsErrorBody>(body)?.Error ?? response.ReasonPhrase;

        throw new TamsInstrumentException(
            TamsErrorKind.HttpError,
            $"The instrument answered {(int)response.StatusCode} to /{path}: {message}",
            (int)response.StatusCode,
            body);
    }

    /// <summary>Reads the body, or an empty string when the connection fails.</summary>
    private static async Task<string> ReadBodyAsync(
        HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            return await response.Content.ReadAsStringAsync(cancellationToken);
        }
        catch (Exception exception) when (IsTransportFailure(exception, cancellationToken))
        {
            // A body that cannot be read is treated as empty, so the status-code error is still
            // reported rather than being replaced by a connection error.
            return "";
        }
    }

    private static T? TryDeserialize<T>(string text) where T : class =>
        string.IsNullOrWhiteSpace(text)
            ? null
            : TryParse<T>(text);

    private static T? TryParse<T>(string text) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(text, JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static TimeSpan? RetryAfter(HttpResponseMessage response)
    {
        RetryConditionHeaderValue? header = response.Headers.RetryAfter;
        if (header?.Delta is { } delta)
        {
            // Negative deltas and dates already in the past are clamped to zero, so the instrument
            // is asked again at once rather than passing a negative delay.
            return delta < TimeSpan.Zero ? TimeSpan.Zero : delta;
        }

        if (header?.Date is { } date)
        {
            // The wall clock is used here rather than _policy.Time, since a Retry-After date
            // refers to absolute time.
            TimeSpan delay = date - DateTimeOffset.UtcNow;
            return delay < TimeSpan.Zero ? TimeSpan.Zero : delay;
        }

        return null;
    }

    /// <summary>
    /// Network and timeout failures, as distinct from HTTP status codes: only
    /// these are retried. Cancellation by the caller is not a failure of the
    /// instrument.
    /// </summary>
    private static bool IsTransportFailure(Exception exception, CancellationToken cancellationToken) =>
        exception is HttpRequestException or IOException
        || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested);

    private TimeSpan NextBackoff(TimeSpan current)
    {
        // The backoff doubles and is capped at MaxBackoff. For example, starting from 1 s with a
        // cap of 30 s, the waits are 1, 2, 4, 8, 16, 30, 30 and so on.
        TimeSpan doubled = TimeSpan.FromTicks(current.Ticks * 2);
        return doubled > _policy.MaxBackoff ? _policy.MaxBackoff : doubled;
    }

    private void Notify(string message) => RetryObserver?.Invoke(message);

    /// <summary>
    /// Interlocked is used because the timestamp is read in Silence and written in Touch on
    /// separate calls, and a long write is not atomic on every platform.
    /// </summary>
    private void Touch() => Interlocked.Exchange(ref _lastContact, _policy.Time.GetTimestamp());

    private TimeSpan Silence => _policy.Time.GetElapsedTime(Interlocked.Read(ref _lastContact));

    /// <summary>Throws once the instrument has answered nothing for as long as it has been given.</summary>
    private void GiveUpIfSilent(Exception lastFailure)
    {
        if (_policy.GiveUpAfterSilence is { } patience && Silence >= patience)
        {
            throw ConnectionFailed(
                $"No answer from the instrument at {BaseUri.Authority} for {patience.TotalSeconds:0} s: "
                + "the connection was lost. Check the connection and harvest again; "
                + "finished measurements are kept and partly downloaded files resume.",
                lastFailure);
        }
    }

    /// <summary>
    /// A refused connection means the instrument is there but offers no harvest;
    /// any other failure means it could not be reached.
    /// </summary>
    private TamsInstrumentException ConnectionFailed(string unreachableMessage, Exception failure) =>
        IsRefused(failure)
            ? new TamsInstrumentException(
                TamsErrorKind.InstrumentNotHarvestReady,
                $"The instrument at {BaseUri.Authority} answers, but offers no harvest"
                + ": its firmware does not support harvesting, or it is still starting.",
                cause: failure)
            : new TamsInstrumentException(TamsErrorKind.DeviceNotReachable, unreachableMessage, cause: failure);

    /// <summary>A refused connection, wherever the wrapping exceptions put it.</summary>
    private static bool IsRefused(Exception failure)
    {
        for (Exception? exception = failure; exception is not null; exception = exception.InnerException)
        {
            if (exception is SocketException { SocketErrorCode: SocketError.ConnectionRefused })
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Waits out a backoff without overshooting the give-up point.</summary>
    private Task WaitBeforeRetry(TimeSpan backoff, CancellationToken cancellationToken)
    {
        if (_policy.GiveUpAfterSilence is { } patience)
        {
            // The wait is shortened so that the next GiveUpIfSilent check falls at the give-up
            // point rather than after it. For example, with 60 s of patience, 50 s of silence and
            // a 16 s backoff, the wait is 10 s.
            TimeSpan untilGiveUp = patience - Silence;
            if (untilGiveUp < backoff)
            {
                backoff = untilGiveUp > TimeSpan.Zero ? untilGiveUp : TimeSpan.Zero;
            }
        }

        return _policy.Delay(backoff, cancellationToken);
    }

    private Uri Resolve(string relativePath) => new(BaseUri, relativePath);

    private static TamsInstrumentException InvalidAddress(string address) => new(
        TamsErrorKind.InvalidAddress,
        $"\"{address}\" is not a valid instrument address. Use the IP address shown on the instrument, e.g. 192.168.1.50.");
}
