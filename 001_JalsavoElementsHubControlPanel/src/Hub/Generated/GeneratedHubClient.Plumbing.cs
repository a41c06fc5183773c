/*
 * Sends relative GET and POST requests through the injected HttpClient, reads each body as text
 * and parses it into the data classes below with one shared set of JSON options. Any status other
 * than 200, a body that parses to null, or malformed JSON becomes a HubApiException that carries
 * the status, the raw text and the merged response and content headers. Query values pass through
 * ConvertToString, which uses the same serializer, so an enum goes out under the name the hub uses
 * in JSON.
 */
namespace Jalsavo.ElementsHub.ControlPanel.Hub.Generated {
    #nullable enable annotations

    using System.Net.Http;
    using System.Text.Json;
    using System.Text.Json.Serialization;

    /// <summary>
    /// The client's plumbing and the calls the Control Panel makes (connected devices, licence
    /// sources, app updates), in the form of the generated methods beside it.
    /// </summary>
    public partial class GeneratedHubClient
    {
        /// <summary>
        /// Web defaults use camelCase names and match properties case-insensitively on read. The
        /// string enum converter writes and reads enums by member name, so ApplyAndRestart travels
        /// as "ApplyAndRestart" rather than 2. One static instance serves every client.
        /// </summary>
        private static readonly JsonSerializerOptions _settings = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
        private readonly HttpClient _httpClient;

        /// <summary>Requests are relative, so the HttpClient's BaseAddress is the hub's root.</summary>
        public GeneratedHubClient(HttpClient httpClient)
        {
            // Kept as given: the client neither creates nor disposes the HttpClient, so its
            // lifetime and BaseAddress stay with the caller.
            _httpClient = httpClient;
        }

        /// <summary>GET v1/devices.</summary>
        public virtual Task<ICollection<ConnectedDevice>> GetConnectedDevicesAsync(CancellationToken cancellationToken)
            => SendAsync<ICollection<ConnectedDevice>>(HttpMethod.Get, "v1/devices", cancellationToken);

        /// <summary>GET v1/licence-sources.</summary>
        public virtual Task<ICollection<LicenceSource>> GetSourcesAsync(CancellationToken cancellationToken)
            => SendAsync<ICollection<LicenceSource>>(HttpMethod.Get, "v1/licence-sources", cancellationToken);

        /// <summary>GET v1/app-updates/info: the hub checks first, then reports.</summary>
        public virtual Task<AppUpdateInfoDtoV1> GetUpdateInfoAsync(CancellationToken cancellationToken)
            => SendAsync<AppUpdateInfoDtoV1>(HttpMethod.Get, "v1/app-updates/info", cancellationToken);

        /// <summary>POST v1/app-updates/action?action=...</summary>
        public virtual Task<AppUpdateInfoDtoV1> ApplyUpdateAsync(AppUpdateActions action, CancellationToken cancellationToken)
            => SendAsync<AppUpdateInfoDtoV1>(HttpMethod.Post, "v1/app-updates/action?action=" + Uri.EscapeDataString(ConvertToString(action, System.Globalization.CultureInfo.InvariantCulture)), cancellationToken);

        /// <summary>
        /// Every public call funnels through here. It sends, merges the headers, reads the whole
        /// body, checks the status and then deserializes, so a caller gets either a non-null T or a
        /// HubApiException.
        /// </summary>
        private async Task<T> SendAsync<T>(HttpMethod method, string url, CancellationToken cancellationToken)
        {
            // RelativeOrAbsolute lets "v1/devices" resolve against the HttpClient's BaseAddress.
            // With a relative URI and no BaseAddress, HttpClient throws InvalidOperationException.
            using var request_ = new HttpRequestMessage(method, new Uri(url, UriKind.RelativeOrAbsolute));
            request_.Headers.Accept.Add(System.Net.Http.Headers.MediaTypeWithQualityHeaderValue.Parse("application/json"));
            // ResponseHeadersRead returns once the headers arrive, and the body is read below. The
            // using disposes the response on every exit, including the throws.
            using var response_ = await _httpClient.SendAsync(request_, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);

            // Response and content headers share one dictionary. If a name appears in both, the
            // content header's value wins because it is assigned later.
            var headers_ = new Dictionary<string, IEnumerable<string>>();
            foreach (var item_ in response_.Headers)
                headers_[item_.Key] = item_.Value;
            foreach (var item_ in response_.Content.Headers)
                headers_[item_.Key] = item_.Value;

            // Only exactly 200 passes. A 201 or 204 from the hub also throws, with its status in
            // the exception.
            var status_ = (int)response_.StatusCode;
            // The body is read before the status check, so even an error response keeps its text
            // for the exception.
            var responseText_ = await ReadAsStringAsync(response_.Content, cancellationToken).ConfigureAwait(false);
            if (status_ != 200)
                throw new HubApiException("The HTTP status code of the response was not expected (" + status_ + ").", status_, responseText_, headers_, null);

            // JSON "null" deserializes to null and is turned into an exception, while "[]" gives
            // an empty collection and returns normally.
            try
            {
                return JsonSerializer.Deserialize<T>(responseText_, _settings)
                    ?? throw new HubApiException("Response was null which was not expected.", status_, responseText_, headers_, null);
            }
            catch (JsonException exception)
            {
                // Only JsonException is wrapped. The HubApiException thrown for a null result is
                // not a JsonException, so it passes through unchanged.
                throw new HubApiException("Could not deserialize the response body string as " + typeof(T).FullName + ".", status_, responseText_, headers_, exception);
            }
        }

        protected virtual Task<Stream> ReadAsStreamAsync(HttpContent content, CancellationToken cancellationToken) => content.ReadAsStreamAsync(cancellationToken);

        /// <summary>
        /// SendAsync reads every body through this method, so an override changes what all calls
        /// parse.
        /// </summary>
        protected virtual Task<string> ReadAsStringAsync(HttpContent content, CancellationToken cancellationToken) => content.ReadAsStringAsync(cancellationToken);

        /// <summary>
        /// The same static instance as _settings, so a subclass parses with the options the
        /// built-in calls use.
        /// </summary>
        protected JsonSerializerOptions JsonSerializerSettings => _settings;

        /// <summary>
        /// Keeps the raw text beside the parsed object, so the text is still available after
        /// deserialization.
        /// </summary>
        protected struct ObjectResponseResult<T>
        {
            public ObjectResponseResult(T responseObject, string responseText)
            {
                Object = responseObject;
                Text = responseText;
            }

            public T Object { get; }
            public string Text { get; }
        }

        /// <summary>
        /// Unlike SendAsync, this method checks no status. The null-forgiving operator lets a
        /// "null" body return with a null Object instead of throwing.
        /// </summary>
        protected virtual async Task<ObjectResponseResult<T>> ReadObjectResponseAsync<T>(HttpResponseMessage response, IReadOnlyDictionary<string, IEnumerable<string>> headers, CancellationToken cancellationToken)
        {
            var text = await ReadAsStringAsync(response.Content, cancellationToken).ConfigureAwait(false);
            try
            {
                return new ObjectResponseResult<T>(JsonSerializer.Deserialize<T>(text, _settings)!, text);
            }
            catch (JsonException exception)
            {
                throw new HubApiException("Could not deserialize the response body string as " + typeof(T).FullName + ".", (int)response.StatusCode, text, headers, exception);
            }
        }

        /// <summary>Enums go out under their JSON name, everything else invariant.</summary>
        private string ConvertToString(object? value, System.Globalization.CultureInfo cultureInfo)
        {
            // Enum has to come before IFormattable because enums implement IFormattable and would
            // otherwise be formatted as plain member names without going through the serializer.
            // Null gives an empty string.
            switch (value)
            {
                case null:
                    return "";
                case Enum:
                    // Serializing AppUpdateActions.Download gives "\"Download\"", and the trim
                    // removes the quotes, giving "Download" for "?action=Download".
                    return JsonSerializer.Serialize(value, value.GetType(), _settings).Trim('"');
                case bool b:
                    // bool.ToString gives "True". The lowercase form matches JSON.
                    return b ? "true" : "false";
                case IFormattable formattable:
                    // Uses the culture passed in, which callers give as invariant, so 1.5 is
                    // written as "1.5" and not as "1,5".
                    return formattable.ToString(null, cultureInfo);
                default:
                    return value.ToString() ?? "";
            }
        }
    }

    public partial class FileResponse : IDisposable
    {
        private readonly IDisposable? _client;
        private readonly IDisposable? _response;

        public int StatusCode { get; }
        public IReadOnlyDictionary<string, IEnumerable<string>> Headers { get; }
        public Stream Stream { get; }

        public FileResponse(int statusCode, IReadOnlyDictionary<string, IEnumerable<string>> headers, Stream stream, IDisposable? client, IDisposable? response)
        {
            StatusCode = statusCode;
            Headers = headers;
            Stream = stream;
            _client = client;
            _response = response;
        }

        /// <summary>
        /// Disposes in order: the body stream first, then the response that produced it, then the
        /// client, each only if it was supplied.
        /// </summary>
        public void Dispose()
        {
            Stream.Dispose();
            _response?.Dispose();
            _client?.Dispose();
        }
    }

    public partial class HubApiException : Exception
    {
        public int StatusCode { get; }
        public string? Response { get; }
        public IReadOnlyDictionary<string, IEnumerable<string>> Headers { get; }

        /// <summary>
        /// The message shows only the first 512 characters of the body. For a body of 2,000
        /// characters, the message has 512 of them and Response keeps all 2,000. A null body
        /// appears as "(null)".
        /// </summary>
        public HubApiException(string message, int statusCode, string? response, IReadOnlyDictionary<string, IEnumerable<string>> headers, Exception? innerException)
            : base(message + "\n\nStatus: " + statusCode + "\nResponse: \n" + (response == null ? "(null)" : response[..Math.Min(512, response.Length)]), innerException)
        {
            StatusCode = statusCode;
            Response = response;
            Headers = headers;
        }
    }

    public partial class HubApiException<TResult> : HubApiException
    {
        public TResult Result { get; }

        public HubApiException(string message, int statusCode, string? response, IReadOnlyDictionary<string, IEnumerable<string>> headers, TResult result, Exception? innerException)
            : base(message, statusCode, response, headers, innerException)
        {
            // Holds a typed result next to the base exception's status, text and headers.
            Result = result;
        }
    }

    /// <summary>The hub's error body.</summary>
    public class ErrorInfo {
        public int HttpStatusCode { get; set; }
        public string? ErrorCode { get; set; }
        public string? ErrorUrl { get; set; }
        public string? Message { get; set; }
        public string? ExceptionType { get; set; }
        public string? StackTrace { get; set; }
        /// <summary>
        /// Nests recursively, so a chain of causes comes through as a chain of ErrorInfo objects.
        /// </summary>
        public ErrorInfo? InnerError { get; set; }
        public IDictionary<string, object>? Details { get; set; }
    }

    /// <summary>A device the hub has connected (ConnectedDeviceV1Dto).</summary>
    public class ConnectedDevice {
        public string? Identifier { get; set; }
        public string? DeviceClass { get; set; }
        public string? SerialNumber { get; set; }
        public ICollection<string>? SerialNumbers { get; set; }
        public string? ModelName { get; set; }
        public string? HardwareVersion { get; set; }
        public string? FirmwareVersion { get; set; }
        public string? SoftwareVersion { get; set; }
        public ICollection<string>? ComponentVersions { get; set; }
        /// <summary>UTC, as the hub formats it.</summary>
        public string? ConnectTime { get; set; }
    }

    /// <summary>A file or directory the hub scans for licence tokens.</summary>
    public class LicenceSource {
        /// <summary>
        /// Defaults to an empty string, so a body without a path gives "" and not null.
        /// </summary>
        public string Path { get; set; } = "";
        public bool Exists { get; set; }
        public int TokenCount { get; set; }
    }

    public class AppUpdateInfoDtoV1 {
        public string? CurrentVersion { get; set; }
        public string? AvailableVersion { get; set; }
        /// <summary>
        /// The nullable booleans keep a missing member as null, which is distinct from an explicit
        /// false.
        /// </summary>
        public bool? UpdateAvailable { get; set; }
        public bool? UpdateDownloaded { get; set; }
        public bool? PendingRestart { get; set; }
        public bool? Portable { get; set; }
        public bool? Installed { get; set; }
    }

    /// <summary>
    /// With the string converter these member names are the values sent as the action.
    /// </summary>
    public enum AppUpdateActions { Check, Download, ApplyAndRestart }

    public class StartImageStreamRequest {
        public double? ExposureTimeMilliseconds { get; set; }
        public double? ScaleFactor { get; set; }
        public string? MimeType { get; set; }
        public double? Quality { get; set; }
    }

    public class ConfigureImageStreamRequest {
        public double? ExposureTimeMilliseconds { get; set; }
        public double? ScaleFactor { get; set; }
        public string? MimeType { get; set; }
        public double? Quality { get; set; }
    }

    public class ImageStreamResponse {
        public string? DeviceId { get; set; }
        public string? SourceKey { get; set; }
        public double? ExposureTimeMilliseconds { get; set; }
        public double? ScaleFactor { get; set; }
        public string? MimeType { get; set; }
        public double? Quality { get; set; }
        public string? Status { get; set; }
        public DateTimeOffset? StartedAt { get; set; }
    }

    public class DeviceOperationParameter {
        public string Key { get; set; } = "";
        /// <summary>
        /// Declared as object, so System.Text.Json reads any JSON value here as a JsonElement.
        /// </summary>
        public object? Value { get; set; }
    }

    public enum MeasurementRunState { Running, Stopping, Waiting, Completed, Stopped, Failed }

    public enum MeasurementRunEndReason { Count, Duration, Stopped, Failures, DeviceDisconnected, HubShutdown, DiskFull, Error }

    public enum MeasurementRunImageMode { None, All, EveryNth }

    public class MeasurementRunError {
        public string? Code { get; set; }
        public string? Message { get; set; }
    }

    public class MeasurementRunMeta {
        public string? Name { get; set; }
        public string? Batch { get; set; }
        public ICollection<string>? Tags { get; set; }
    }

    public class MeasurementMeta {
        /// <summary>
        /// Collects every JSON member that has no matching property. The values arrive as
        /// JsonElement, and serializing writes them back out, so unknown fields survive a round
        /// trip.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, object>? AdditionalProperties { get; set; }
    }

    public class MeasurementComponent {
        [JsonExtensionData]
        public IDictionary<string, object>? AdditionalProperties { get; set; }
    }
}
