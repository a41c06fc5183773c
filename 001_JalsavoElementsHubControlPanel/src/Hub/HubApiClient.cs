using System.Net.Http.Json;
using System.Text.Json;
using Jalsavo.ElementsHub.ControlPanel.Hub.Generated;

namespace Jalsavo.ElementsHub.ControlPanel.Hub;

public sealed class HubApiClient : IDisposable
{
    private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan _shortTimeout = TimeSpan.FromSeconds(5);
    private readonly Lock _lock = new();
    /// <summary>
    /// Read again on every call, so the hub address can change at runtime; a null result makes each
    /// public method return null without sending a request.
    /// </summary>
    private Func<Uri?> _baseUrl;
    private Uri? _clientRoot;
    private HttpClient? _http;
    private GeneratedHubClient? _client;

    public HubApiClient(Func<Uri?> baseUrl)
    {
        _baseUrl = baseUrl;
    }

    /// <summary>
    /// Copies each generated device DTO field for field into a DeviceInfo, with ConnectTime kept as
    /// an unparsed string; yields null instead of throwing when there is no address, the call
    /// fails, or five seconds pass.
    /// </summary>
    public Task<IReadOnlyList<DeviceInfo>?> GetDevicesAsync(CancellationToken cancellationToken = default)
        => CallAsync<IReadOnlyList<DeviceInfo>>(
            async (client, token) =>
                (await client.GetConnectedDevicesAsync(token)).Select(d => new DeviceInfo
                {
                    Identifier = d.Identifier,
                    DeviceClass = d.DeviceClass,
                    SerialNumber = d.SerialNumber,
                    FirmwareVersion = d.FirmwareVersion,
                    HardwareVersion = d.HardwareVersion,
                    ConnectTime = d.ConnectTime,
                }).ToList(),
            _shortTimeout,
            cancellationToken);

    public Task<IReadOnlyList<LicenceSourceInfo>?> GetLicenceSourcesAsync(
        CancellationToken cancellationToken = default)
        => CallAsync<IReadOnlyList<LicenceSourceInfo>>(
            async (client, token) =>
                (await client.GetSourcesAsync(token)).Select(s => new LicenceSourceInfo
                {
                    Path = s.Path,
                    Exists = s.Exists,
                    TokenCount = s.TokenCount,
                }).ToList(),
            _shortTimeout,
            cancellationToken);

    public Task<UpdateInfo?> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
        => CallAsync(
            async (client, token) => ToUpdateInfo(await client.GetUpdateInfoAsync(token)),
            TimeSpan.FromSeconds(30),
            cancellationToken);

    public Task<UpdateInfo?> RunUpdateActionAsync(
        string action,
        CancellationToken cancellationToken = default)
    {
        // Matching is exact and case-sensitive, so "Download", an empty string or null all fall
        // through to Check.
        var step = action switch
        {
            "download" => AppUpdateActions.Download,
            "applyAndRestart" => AppUpdateActions.ApplyAndRestart,
            _ => AppUpdateActions.Check,
        };

        // The fifteen-minute limit covers the whole step, since downloading and applying an update
        // can take far longer than the short calls.
        return CallAsync(
            async (client, token) => ToUpdateInfo(await client.ApplyUpdateAsync(step, token)),
            TimeSpan.FromMinutes(15),
            cancellationToken);
    }

    /// <summary>
    /// Flags the hub leaves null become false, so a reply with no UpdateAvailable value reads as no
    /// update rather than unknown.
    /// </summary>
    private static UpdateInfo ToUpdateInfo(AppUpdateInfoDtoV1 dto)
        => new()
        {
            CurrentVersion = dto.CurrentVersion,
            AvailableVersion = dto.AvailableVersion,
            UpdateAvailable = dto.UpdateAvailable ?? false,
            UpdateDownloaded = dto.UpdateDownloaded ?? false,
            PendingRestart = dto.PendingRestart ?? false,
            Portable = dto.Portable ?? false,
            Installed = dto.Installed ?? false,
        };

    /// <summary>
    /// Goes around the generated client and uses the shared HttpClient; CallAsync has already run
    /// Client(), so the HttpClient for the current address exists by the time Http() is called.
    /// </summary>
    public Task<SystemCheckRunInfo?> RunSystemChecksAsync(CancellationToken cancellationToken = default)
        => CallAsync(
            async (_, token) =>
            {
                var http = Http();
                return http is not null
                    ? await http.GetFromJsonAsync<SystemCheckRunInfo>(
                        "v1/system/checks",
                        _json,
                        token)
                    : null;
            },
            TimeSpan.FromSeconds(60),
            cancellationToken);

    /// <summary>
    /// Wraps every hub call: it builds or reuses the client, applies the per-call time limit and
    /// turns expected failures into null.
    /// </summary>
    private async Task<T?> CallAsync<T>(
        Func<GeneratedHubClient, CancellationToken, Task<T>> call,
        TimeSpan timeout,
        CancellationToken cancellationToken)
        where T : class
    {
        var client = Client();
        if (client is null)
        {
            return null;
        }

        // The HttpClient's own timeout is infinite, so this linked source is the only limit;
        // whichever comes first, caller cancellation or the timeout, cancels the call, e.g. a
        // caller cancel at 2 s ends a 5 s call at 2 s.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);

        try
        {
            return await call(client, timeoutSource.Token);
        }
        catch (Exception ex) when (ex is HubApiException
            or HttpRequestException
            or TaskCanceledException
            or JsonException
            or NotSupportedException)
        {
            return null;
        }
    }

    private GeneratedHubClient? Client()
    {
        var root = _baseUrl();
        if (root is null)
        {
            return null;
        }

        lock (_lock)
        {
            // Rebuilt on first use, after Dispose, or when the address differs by Uri equality;
            // the old HttpClient is disposed first, so only one exists at a time.
            if (_client is null || _clientRoot != root)
            {
                _http?.Dispose();
                _http = CreateHttpClient(Timeout.InfiniteTimeSpan);
                _http.BaseAddress = root;
                _client = new GeneratedHubClient(_http);
                _clientRoot = root;
            }

            return _client;
        }
    }

    private HttpClient? Http()
    {
        // The lock gives a consistent view of _http against a concurrent rebuild or Dispose; null
        // before the first Client() call or after Dispose.
        lock (_lock)
        {
            return _http;
        }
    }

    /// <summary>
    /// Without an argument the timeout is five seconds; the client-identifying header goes on every
    /// request it sends.
    /// </summary>
    internal static HttpClient CreateHttpClient(TimeSpan? timeout = null)
    {
        var client = new HttpClient
        {
            Timeout = timeout ?? _shortTimeout,
        };
        client.DefaultRequestHeaders.Add("X-ElementsHub-Client", "control-panel");
        return client;
    }

    /// <summary>
    /// Only clears state, so a later call with a non-null address builds a fresh client and the
    /// instance keeps working.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            _http?.Dispose();
            _http = null;
            _client = null;
        }
    }
}

public sealed record DeviceInfo
{
    public string? Identifier { get; init; }
    public string? DeviceClass { get; init; }
    public string? SerialNumber { get; init; }
    public string? FirmwareVersion { get; init; }
    public string? HardwareVersion { get; init; }
    public string? ConnectTime { get; init; }
}

public sealed record LicenceSourceInfo
{
    public string? Path { get; init; }
    public bool Exists { get; init; }
    public int TokenCount { get; init; }
}

public sealed record UpdateInfo
{
    public string? CurrentVersion { get; init; }
    public string? AvailableVersion { get; init; }
    public bool UpdateAvailable { get; init; }
    public bool UpdateDownloaded { get; init; }
    public bool PendingRestart { get; init; }
    public bool Portable { get; init; }
    public bool Installed { get; init; }
}

public sealed record SystemCheckRunInfo
{
    public bool Passed { get; init; }

    /// <summary>
    /// Starts as an empty list, so a response with no runs property gives an empty list instead of
    /// null.
    /// </summary>
    public IReadOnlyList<SystemCheckResultInfo> Runs { get; init; } = [];
}

public sealed record SystemCheckResultInfo
{
    public int RunIdentifier { get; init; }

    public string? Name { get; init; }

    public string? Status { get; init; }

    public string? Details { get; init; }
}
