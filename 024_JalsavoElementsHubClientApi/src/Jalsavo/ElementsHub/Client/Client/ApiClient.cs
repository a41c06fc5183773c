/*
 * Turns a path plus RequestOptions into an HttpRequestMessage, sends it through one HttpClient and
 * wraps the outcome in an ApiResponse<T>. Every public verb, blocking or async, goes through
 * ExecAsync. ExecAsync builds the request with BuildRequest, applies the configuration's timeout,
 * then chooses how to read the body from T: a FileParameter over the raw bytes, the raw text,
 * default for an empty body, or JSON through the static SerializerSettings. Transport failures and
 * non-success statuses are returned rather than thrown, so that an ExceptionFactory can decide
 * whether to throw.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Jalsavo.ElementsHub.Client.Client;

/// <summary>Blocking calls.</summary>
public interface ISynchronousClient
{
    ApiResponse<T> Get<T>(string path, RequestOptions options, IReadableConfiguration configuration = null);
    ApiResponse<T> Post<T>(string path, RequestOptions options, IReadableConfiguration configuration = null);
    ApiResponse<T> Put<T>(string path, RequestOptions options, IReadableConfiguration configuration = null);
    ApiResponse<T> Delete<T>(string path, RequestOptions options, IReadableConfiguration configuration = null);
}

/// <summary>Asynchronous calls.</summary>
public interface IAsynchronousClient
{
    Task<ApiResponse<T>> GetAsync<T>(string path, RequestOptions options, IReadableConfiguration configuration = null, CancellationToken cancellationToken = default);
    Task<ApiResponse<T>> PostAsync<T>(string path, RequestOptions options, IReadableConfiguration configuration = null, CancellationToken cancellationToken = default);
    Task<ApiResponse<T>> PutAsync<T>(string path, RequestOptions options, IReadableConfiguration configuration = null, CancellationToken cancellationToken = default);
    Task<ApiResponse<T>> DeleteAsync<T>(string path, RequestOptions options, IReadableConfiguration configuration = null, CancellationToken cancellationToken = default);
}

/// <summary>
/// Sends the API classes' requests with an <see cref="HttpClient"/>; bodies are JSON in the
/// hub's camelCase, binary bodies come back as a <see cref="FileParameter"/>.
/// </summary>
public partial class ApiClient : ISynchronousClient, IAsynchronousClient, IDisposable
{
    private readonly string _baseUrl;
    private readonly HttpClient _httpClient;
    private readonly HttpClientHandler _httpClientHandler;
    private readonly bool _disposeClient;

    /// <summary>
    /// Shared by every ApiClient instance, for requests and responses alike. Property names are
    /// camelCase, enums are camelCase strings, and null members are left out of request JSON.
    /// Replacing these settings affects every later call.
    /// </summary>
    public static JsonSerializerSettings SerializerSettings { get; set; } = new()
    {
        ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
        Converters = { new StringEnumConverter(new CamelCaseNamingStrategy()) },
        NullValueHandling = NullValueHandling.Ignore,
    };

    /// <summary>
    /// Reads GlobalConfiguration.Instance.BasePath once, at construction; later changes to the
    /// global instance do not move this client.
    /// </summary>
    public ApiClient() : this(GlobalConfiguration.Instance.BasePath)
    {
    }

    public ApiClient(string basePath)
    {
        _httpClientHandler = new HttpClientHandler();
        // Passing true makes the client own the handler, so disposing _httpClient in Dispose also
        // releases the handler.
        _httpClient = new HttpClient(_httpClientHandler, true);
        _disposeClient = true;
        // A null or empty base path falls back to the global one. A per-call configuration's
        // BasePath still takes priority in BuildRequest.
        _baseUrl = string.IsNullOrEmpty(basePath) ? GlobalConfiguration.Instance.BasePath : basePath;
    }

    /// <summary>
    /// The caller owns <paramref name="client"/> and <paramref name="handler"/>; they are not disposed here.
    /// </summary>
    public ApiClient(HttpClient client, string basePath, HttpClientHandler handler = null)
    {
        // _disposeClient stays false on this path, so Dispose leaves the injected client open.
        _httpClient = client ?? throw new ArgumentNullException(nameof(client));
        _httpClientHandler = handler;
        _baseUrl = string.IsNullOrEmpty(basePath) ? GlobalConfiguration.Instance.BasePath : basePath;
    }

    public void Dispose()
    {
        if (_disposeClient)
            _httpClient.Dispose();
    }

    /// <summary>
    /// The blocking forms wait on the async path. ExecAsync's ConfigureAwait(false) keeps its
    /// continuations off the caller's synchronization context, so this wait does not deadlock on
    /// it. GetResult rethrows the original exception, not an AggregateException.
    /// </summary>
    public ApiResponse<T> Get<T>(string path, RequestOptions options, IReadableConfiguration configuration = null) =>
        GetAsync<T>(path, options, configuration).GetAwaiter().GetResult();

    public ApiResponse<T> Post<T>(string path, RequestOptions options, IReadableConfiguration configuration = null) =>
        PostAsync<T>(path, options, configuration).GetAwaiter().GetResult();

    public ApiResponse<T> Put<T>(string path, RequestOptions options, IReadableConfiguration configuration = null) =>
        PutAsync<T>(path, options, configuration).GetAwaiter().GetResult();

    public ApiResponse<T> Delete<T>(string path, RequestOptions options, IReadableConfiguration configuration = null) =>
        DeleteAsync<T>(path, options, configuration).GetAwaiter().GetResult();

    public Task<ApiResponse<T>> GetAsync<T>(string path, RequestOptions options, IReadableConfiguration configuration = null, CancellationToken cancellationToken = default) =>
        ExecAsync<T>(HttpMethod.Get, path, options, configuration, cancellationToken);

    public Task<ApiResponse<T>> PostAsync<T>(string path, RequestOptions options, IReadableConfiguration configuration = null, CancellationToken cancellationToken = default) =>
        ExecAsync<T>(HttpMethod.Post, path, options, configuration, cancellationToken);

    public Task<ApiResponse<T>> PutAsync<T>(string path, RequestOptions options, IReadableConfiguration configuration = null, CancellationToken cancellationToken = default) =>
        ExecAsync<T>(HttpMethod.Put, path, options, configuration, cancellationToken);

    public Task<ApiResponse<T>> DeleteAsync<T>(string path, RequestOptions options, IReadableConfiguration configuration = null, CancellationToken cancellationToken = default) =>
        ExecAsync<T>(HttpMethod.Delete, path, options, configuration, cancellationToken);

    private async Task<ApiResponse<T>> ExecAsync<T>(HttpMethod method, string path, RequestOptions options, IReadableConfiguration configuration, CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = BuildRequest(method, path, options, configuration);

        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // With no configuration, or a Timeout of zero or less, no extra deadline is set, and
        // HttpClient's own Timeout still applies. The linked source also cancels when the caller's
        // token does.
        if (configuration != null && configuration.Timeout > TimeSpan.Zero)
            timeout.CancelAfter(configuration.Timeout);

        HttpResponseMessage response;
        // Only HttpRequestException becomes a status-0 response. A cancelled or timed-out send
        // reaches the caller as an OperationCanceledException.
        try
        {
            response = await _httpClient.SendAsync(request, timeout.Token).ConfigureAwait(false);
        }
        catch (HttpRequestException exception)
        {
            // No response at all: status 0, which the default exception factory reports.
            return new ApiResponse<T>((System.Net.HttpStatusCode)0, new Multimap<string, string>(), default, null) { ErrorText = exception.Message };
        }

        using (response)
        {
            Multimap<string, string> headers = new();
            // Content-Type and Content-Disposition are content headers, so both header sets are
            // merged. A header with several values gets one entry per value.
            foreach (var header in response.Headers.Concat(response.Content.Headers))
                foreach (string value in header.Value)
                    headers.Add(header.Key, value);

            // The body is read in full and decoded as UTF-8, whatever charset the response
            // declares. The bytes are kept for the binary case.
            byte[] body = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            string text = Encoding.UTF8.GetString(body);

            // Outside 200–299 nothing is deserialized: Data is default, RawContent holds the error
            // body and ErrorText holds the reason phrase.
            if (!response.IsSuccessStatusCode)
                return new ApiResponse<T>(response.StatusCode, headers, default, text) { ErrorText = response.ReasonPhrase };

            T data;
            string errorText = null;
            if (typeof(T) == typeof(FileParameter))
            {
                // filename* wins over filename, and "response" is used when there is no
                // Content-Disposition. The header parser keeps the quotes, so filename="run.rae"
                // is trimmed to run.rae.
                string fileName = response.Content.Headers.ContentDisposition?.FileNameStar ?? response.Content.Headers.ContentDisposition?.FileName ?? "response";
                // The MemoryStream wraps the buffered bytes, so it stays readable after the
                // response is disposed.
                data = (T)(object)new FileParameter(fileName.Trim('"'), response.Content.Headers.ContentType?.MediaType, new MemoryStream(body));
            }
            else if (typeof(T) == typeof(string))
            {
                data = (T)(object)text;
            }
            else if (body.Length == 0)
            {
                // An empty body skips parsing: Data is null for reference types, false for bool
                // and 0 for numbers.
                data = default;
            }
            else
            {
                try
                {
                    data = JsonConvert.DeserializeObject<T>(text, SerializerSettings);
                }
                catch (JsonException exception)
                {
                    // Invalid JSON for T keeps the success status, but Data is default and
                    // ErrorText carries the parser's message.
                    data = default;
                    errorText = exception.Message;
                }
            }

            return new ApiResponse<T>(response.StatusCode, headers, data, text) { ErrorText = errorText };
        }
    }

    private HttpRequestMessage BuildRequest(HttpMethod method, string path, RequestOptions options, IReadableConfiguration configuration)
    {
        // Values are escaped before substitution. For example, deviceId "a/b" in
        // /devices/{deviceId} gives /devices/a%2Fb, so a value cannot add a path segment.
        foreach (var (name, value) in options.PathParameters)
            path = path.Replace("{" + name + "}", Uri.EscapeDataString(value));

        StringBuilder url = new((configuration?.BasePath ?? _baseUrl).TrimEnd('/'));
        url.Append(path);
        char separator = '?';
        // Each value becomes its own pair, so ids [1, 2] gives ?ids=1&ids=2. The first pair takes
        // '?' and the rest take '&'.
        foreach (var (name, values) in options.QueryParameters)
            foreach (string value in values)
            {
                url.Append(separator).Append(Uri.EscapeDataString(name)).Append('=').Append(Uri.EscapeDataString(value));
                separator = '&';
            }

        HttpRequestMessage request = new(method, url.ToString());

        // Files switch the body to multipart/form-data, and Data is then ignored. Form parameters
        // are added only in this branch, so without files they are not sent.
        if (options.FileParameters.Count > 0)
        {
            MultipartFormDataContent multipart = new();
            foreach (var (name, value) in options.FormParameters)
                multipart.Add(new StringContent(value), name);
            foreach (var (name, files) in options.FileParameters)
                foreach (FileParameter file in files)
                {
                    // Disposing the request in ExecAsync also disposes this content and the
                    // caller's stream, so a FileParameter cannot be sent twice.
                    StreamContent content = new(file.Content);
                    if (file.ContentType != null)
                        content.Headers.ContentType = MediaTypeHeaderValue.Parse(file.ContentType);
                    multipart.Add(content, name, file.Name);
                }

            request.Content = multipart;
        }
        else if (options.Data != null)
        {
            // Uses SerializerSettings, so null members are left out and names are camelCase.
            request.Content = new StringContent(JsonConvert.SerializeObject(options.Data, SerializerSettings), Encoding.UTF8, "application/json");
        }

        // Configuration headers are added first and per-call headers after.
        // TryAddWithoutValidation appends, so a name set in both places is sent with both values.
        if (configuration != null)
            foreach (var (name, value) in configuration.DefaultHeaders)
                request.Headers.TryAddWithoutValidation(name, value);

        foreach (var (name, values) in options.HeaderParameters)
        {
            // The content type belongs to the body, and only a request with a body has one.
            if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
            {
                // Only a JSON StringContent takes the first given value, with charset utf-8 added.
                // Multipart keeps its boundary type, and a request without a body drops the
                // header.
                if (request.Content is StringContent && values.Count > 0)
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue(values[0]) { CharSet = "utf-8" };
                continue;
            }

            request.Headers.TryAddWithoutValidation(name, values);
        }

        return request;
    }
}
