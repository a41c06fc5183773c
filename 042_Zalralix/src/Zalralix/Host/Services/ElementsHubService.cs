/*
 * Talks to the Elements Hub over HTTP and turns its JSON answers into the program's own device,
 * profile, calibration and readout types. Nearly every call goes through Send, which builds the
 * /v1 URL from HubUrl and turns transport failures and error answers into ElementsHubException;
 * Get and Read add JSON parsing on top. Settings are loaded once in the constructor and back the
 * address, port, exit behaviour, device class and preferred profiles, and each of those setters
 * saves them at once. CheckConnection, ConnectDevice and DisconnectDevice refresh the cached
 * connected-device list, which raises ConnectedDevicesChanged when it differs. Scans and the live
 * stream are async iterators that tell the hub to stop in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Jalsavo.AppearanceElements.Porters.Business;
using Jalsavo.SeltaVex.Logger;
using Zalralix.Services;

namespace Zalralix.Host.Services;

/// <summary>
/// The Elements Hub over its HTTP API (<c>/v1/...</c>) at <see cref="HubUrl"/>. Address, port, exit
/// behaviour, device class and preferred profiles are kept in <see cref="ElementsHubSettingsStore"/>.
/// </summary>
public sealed class ElementsHubService : IElementsHubService
{
    public const int DefaultPort = 42042;
    /// <summary>
    /// Web defaults write camelCase names and match names without regard to case on reading, so the
    /// hub's JSON fills the positional DTO records at the end of the class.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Pause between two polls of a running scan in ScanForDevices.
    /// </summary>
    private static readonly TimeSpan ScanPollInterval = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// How long StartHub keeps polling the launched hub before it gives up and returns false.
    /// </summary>
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Handed to ElementsHubLauncher.Stop when StopStartedHub ends the hub this session launched.
    /// </summary>
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(15);

    /// <summary>The image source the live view streams from.</summary>
    private const string LiveSourceKey = "live";

    /// <summary>
    /// Shared by every request. The URL is rebuilt from HubUrl on each call, so a changed address
    /// takes effect on the next request.
    /// </summary>
    private readonly HttpClient _http;
    private readonly ElementsHubSettingsStore.Settings _settings;
    private readonly List<string> _knownDeviceClasses = [];
    /// <summary>
    /// Replaced as a whole by RefreshConnectedDevices and never changed in place, so a reader that
    /// holds the old list keeps a consistent snapshot.
    /// </summary>
    private IReadOnlyList<ElementsHubDevice> _connectedDevices = [];
    /// <summary>
    /// Set only after ElementsHubLauncher.Start returned a path, and cleared after a stop; whether
    /// it is null is what StartedHub reports.
    /// </summary>
    private string? _startedExecutable;

    /// <summary>
    /// A five-minute timeout, well above HttpClient's default of 100 seconds, lets slow hub answers
    /// arrive before Send turns the timeout into TimedOut.
    /// </summary>
    public ElementsHubService() : this(new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
    {
    }

    public ElementsHubService(HttpClient http)
    {
        _http = http;
        // Settings are read once here. Later changes go through Save, which writes this same
        // object back.
        _settings = ElementsHubSettingsStore.Load();
        if (!string.IsNullOrEmpty(_settings.DeviceClass))
        {
            // Seeding the saved class lets DeviceClass and KnownDeviceClasses offer it before
            // GetDeviceClasses has asked the hub.
            _knownDeviceClasses.Add(_settings.DeviceClass);
        }
    }

    public bool IsAvailable => true;

    public string HubUrl
    {
        get => ElementsHubAddress.Normalize(_settings.HubUrl) is { Length: > 0 } url ? url : $"http://localhost:{HubPort}";
        set => Save(() => _settings.HubUrl = ElementsHubAddress.Normalize(value));
    }

    public int HubPort
    {
        // A missing or out-of-range port falls back to the default, so a stored 0 or 70000 reads
        // as 42042.
        get => _settings.HubPort is >= 1 and <= 65535 ? _settings.HubPort.Value : DefaultPort;
        set => Save(() => _settings.HubPort = value);
    }

    /// <summary>Only a hub on this machine can be started, and only when one is installed.</summary>
    public bool CanStartHub => !ElementsHubAddress.IsRemote(HubUrl) && ElementsHubLauncher.FindExecutable() != null;

    public ElementsHubExitBehavior ExitBehavior
    {
        // Parsed without regard to case. A missing or unknown stored text reads as Ask.
        get => Enum.TryParse(_settings.ExitBehavior, true, out ElementsHubExitBehavior behavior) ? behavior : ElementsHubExitBehavior.Ask;
        set => Save(() => _settings.ExitBehavior = value.ToString());
    }

    public string DeviceClass
    {
        // Falls back from the saved class to the first class the hub reported, then to an empty
        // text.
        get => _settings.DeviceClass ?? _knownDeviceClasses.FirstOrDefault() ?? "";
        set => Save(() => _settings.DeviceClass = value);
    }

    /// <summary>The device classes the hub reported last (see <see cref="GetDeviceClasses"/>).</summary>
    public IReadOnlyList<string> KnownDeviceClasses
    {
        get
        {
            // The copy is made under the same lock GetDeviceClasses uses to refill the list, so a
            // caller never sees the list half cleared.
            lock (_knownDeviceClasses)
            {
                return _knownDeviceClasses.ToList();
            }
        }
    }

    public IReadOnlyList<ElementsHubDevice> ConnectedDevices => _connectedDevices;

    /// <summary>True once this session started the hub itself.</summary>
    public bool StartedHub => _startedExecutable != null;

    public event EventHandler? ConnectedDevicesChanged;

    public event EventHandler<ElementsHubMeasurementEventArgs>? MeasurementReceived;

    public async Task<string> CheckConnection(CancellationToken cancellationToken = default)
    {
        try
        {
            // The version is read first, so an unreachable hub fails before the device list is
            // touched. A reachable hub also refreshes ConnectedDevices.
            var version = await Get<VersionDto>("system/version", cancellationToken);
            await RefreshConnectedDevices(cancellationToken);
            return version.Version;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Only an HttpRequestException or TaskCanceledException, and only while the caller's
            // token is not cancelled, is logged and turned into null. Everything else propagates.
            RLog.Info("Elements Hub not reachable at {Url}: {Message}", HubUrl, ex.Message);
            return null;
        }
    }

    public async Task<bool> StartHub(CancellationToken cancellationToken = default)
    {
        // Returns false rather than throwing for a remote address or a machine without an
        // installed hub.
        if (!CanStartHub)
        {
            return false;
        }

        var executable = ElementsHubLauncher.Start(HubPort);
        if (executable is null)
        {
            return false;
        }

        // Recorded before the hub answers, so StopStartedHub can still end a hub that never became
        // reachable within the timeout.
        _startedExecutable = executable;
        var deadline = DateTime.UtcNow + StartTimeout;
        // Polls about every half second for up to 30 seconds, and the first non-null version ends
        // the wait with true. Cancelling the token ends the wait with an exception from the delay
        // or the request.
        while (DateTime.UtcNow < deadline)
        {
            if (await CheckConnection(cancellationToken) != null)
            {
                return true;
            }

            await Task.Delay(500, cancellationToken);
        }

        return false;
    }

    /// <summary>Stops the hub this session started (see <see cref="StartedHub"/>).</summary>
    public async Task StopStartedHub()
    {
        if (_startedExecutable is { } executable)
        {
            // Only a hub this session started is stopped. The path is cleared after the stop, so a
            // second call does nothing; if Stop throws, the path stays set.
            await ElementsHubLauncher.Stop(executable, HubPort, StopTimeout);
            _startedExecutable = null;
        }
    }

    public async Task<bool> RegisterLicenceSource(string path, CancellationToken cancellationToken = default)
    {
        // With throwOnError false, an error answer becomes false instead of an exception. An
        // unreachable hub still throws from Send.
        using var response = await Send(HttpMethod.Put, "licence-sources", new { path }, cancellationToken, throwOnError: false);
        return response.IsSuccessStatusCode;
    }

    public async Task<IReadOnlyList<ElementsHubDeviceClass>> GetDeviceClasses(CancellationToken cancellationToken = default)
    {
        // The hub's list replaces the known classes entirely, so a class the hub no longer reports
        // disappears from KnownDeviceClasses.
        var classes = await Get<List<DeviceClassDto>>("device-classes", cancellationToken);
        lock (_knownDeviceClasses)
        {
            _knownDeviceClasses.Clear();
            _knownDeviceClasses.AddRange(classes.Select(c => c.Identifier));
        }

        return classes.Select(c => new ElementsHubDeviceClass(c.Identifier, c.Title, c.IsMock, c.ImageUrl)).ToList();
    }

    /// <summary>
    /// Starts a scan on the hub and reports the hub's available devices of the class each time they
    /// change, until the scan ends or the caller cancels; the scan is stopped either way.
    /// </summary>
    public async IAsyncEnumerable<IReadOnlyList<ElementsHubDevice>> ScanForDevices(string deviceClass,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The POST answer carries the scan's identifier, which the status polls need and which the
        // finally block uses to stop the scan.
        using var started = await Send(HttpMethod.Post, "device-scans", new { deviceClass }, cancellationToken);
        var scan = await Read<ScanDto>(started, cancellationToken);
        try
        {
            // last starts empty, so an empty first device list is not yielded. Only a list whose
            // identifiers differ from those of the previous poll is reported.
            var last = "";
            while (true)
            {
                var devices = (await Get<List<DeviceDto>>("available-devices", cancellationToken))
                    .Where(d => string.Equals(d.DeviceClass, deviceClass, StringComparison.OrdinalIgnoreCase))
                    .Select(ToDevice).ToList();
                // The identifiers joined in the hub's order form the change key, for example
                // "a|b". The same devices in another order count as a change.
                var key = string.Join("|", devices.Select(d => d.Identifier));
                if (key != last)
                {
                    last = key;
                    yield return devices;
                }

                // After each poll the scan's status decides what happens. failed throws with the
                // hub's code and message or with defaults, stopped ends the enumeration, and any
                // other status waits and polls again.
                var state = await Get<ScanDto>("device-scans/" + Uri.EscapeDataString(scan.Identifier), cancellationToken);
                if (state.Status is "failed" or "stopped")
                {
                    if (state.Status == "failed")
                    {
                        throw new ElementsHubException(state.ErrorCode ?? "scanFailed", state.ErrorMessage ?? "The device scan failed.");
                    }

                    yield break;
                }

                await Task.Delay(ScanPollInterval, cancellationToken);
            }
        }
        finally
        {
            try
            {
                // Runs when the scan ends, fails or is cancelled, or when the consumer stops
                // enumerating. CancellationToken.None keeps a cancelled token from skipping the
                // stop request, and throwOnError false keeps an error answer from becoming an
                // exception.
                using var stopped = await Send(HttpMethod.Delete, "device-scans/" + Uri.EscapeDataString(scan.Identifier), null,
                    CancellationToken.None, throwOnError: false);
            }
            catch (HttpRequestException ex)
            {
                RLog.Warning(ex, "Stopping the device scan {Scan} failed", scan.Identifier);
            }
        }
    }

    public async Task<ElementsHubDevice> ConnectDevice(string deviceIdentifier, CancellationToken cancellationToken = default)
    {
        using var response = await Send(HttpMethod.Post, "devices", new { deviceIdentifier }, cancellationToken);
        // The device is read before the connected list is refreshed, so ConnectedDevicesChanged
        // may fire before the caller gets the result.
        var device = ToDevice(await Read<DeviceDto>(response, cancellationToken));
        await RefreshConnectedDevices(cancellationToken);
        return device;
    }

    public async Task DisconnectDevice(string deviceIdentifier, CancellationToken cancellationToken = default)
    {
        using var response = await Send(HttpMethod.Delete, "devices/" + Uri.EscapeDataString(deviceIdentifier), null, cancellationToken);
        // The refresh runs only after a successful delete, and it raises ConnectedDevicesChanged
        // once the hub's list differs from the cached one.
        await RefreshConnectedDevices(cancellationToken);
    }

    public async Task<IReadOnlyList<ElementsHubMeasurementTrigger>> GetMeasurementTriggers(string deviceIdentifier, CancellationToken cancellationToken = default)
        => (await Get<List<DefinitionDto>>(DevicePath(deviceIdentifier, "measurement-triggers"), cancellationToken))
            .Select(d => new ElementsHubMeasurementTrigger(d.Identifier, d.Title, Parameters(d))).ToList();

    /// <summary>
    /// Missing metric group keys become an empty list.
    /// </summary>
    public async Task<IReadOnlyList<ElementsHubMeasurementProfile>> GetMeasurementProfiles(string deviceIdentifier, CancellationToken cancellationToken = default)
        => (await Get<List<ProfileDto>>(DevicePath(deviceIdentifier, "measurement-profiles"), cancellationToken))
            .Select(p => new ElementsHubMeasurementProfile(p.Identifier, p.Title, p.Description, p.MeasurementKey, p.MetricGroupKeys ?? [],
                p.RequiredLicenceModuleId, p.IsLicensed, p.LicenceStatus, p.LicenceExpiresAt)).ToList();

    /// <summary>
    /// A connected device is looked up by its full identity through ElementsHubPreferredProfiles.
    /// For an unknown identifier the stored map is read by identifier alone, which gives null when
    /// the identifier is absent.
    /// </summary>
    public string GetPreferredMeasurementProfile(string deviceIdentifier)
        => _connectedDevices.FirstOrDefault(d => d.Identifier == deviceIdentifier) is { } device
            ? ElementsHubPreferredProfiles.Get(_settings.MeasurementProfiles, device)
            : _settings.MeasurementProfiles.GetValueOrDefault(deviceIdentifier);

    public void SetPreferredMeasurementProfile(string deviceIdentifier, string profileIdentifier)
    {
        // A device that is not connected is represented by its identifier with an empty class and
        // serial number.
        var device = _connectedDevices.FirstOrDefault(d => d.Identifier == deviceIdentifier)
                     ?? new ElementsHubDevice { Identifier = deviceIdentifier, DeviceClass = "", SerialNumber = "" };
        // The settings file is written only when Set reports a change.
        if (ElementsHubPreferredProfiles.Set(_settings.MeasurementProfiles, device, profileIdentifier))
        {
            ElementsHubSettingsStore.Save(_settings);
        }
    }

    /// <summary>
    /// Measures on the hub and raises <see cref="MeasurementReceived"/> for each measurement of the
    /// returned file.
    /// </summary>
    public async Task TriggerMeasurement(string deviceIdentifier, string measurementKey, IEnumerable<ElementsHubParameter> parameters = null,
        CancellationToken cancellationToken = default, string profileId = null)
    {
        // parameters is sent as null when none are given; otherwise each parameter is sent as its
        // key and value.
        using var response = await Send(HttpMethod.Post, DevicePath(deviceIdentifier, "measurement-triggers"),
            new { measurementKey, profileId, parameters = parameters?.Select(p => new { p.Key, p.Value }) }, cancellationToken);
        // The answer body is the measurement file itself rather than JSON, and it is handed to
        // RaeFileImporter as bytes.
        var rae = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        var payload = await new RaeFileImporter().ImportMeasurementsFromByteArray(rae);
        // An identifier that is not in the cached connected list gets an empty serial number in
        // the events.
        var serialNumber = _connectedDevices.FirstOrDefault(d => d.Identifier == deviceIdentifier)?.SerialNumber ?? "";
        foreach (var measurement in payload.Measurements)
        {
            MeasurementReceived?.Invoke(this, new ElementsHubMeasurementEventArgs
            {
                DeviceIdentifier = deviceIdentifier,
                DeviceSerialNumber = serialNumber,
                Measurement = measurement
            });
        }
    }

    public async Task<IReadOnlyList<ElementsHubCalibration>> GetCalibrations(string deviceIdentifier, CancellationToken cancellationToken = default)
        => (await Get<List<DefinitionDto>>(DevicePath(deviceIdentifier, "calibrations"), cancellationToken))
            .Select(d => new ElementsHubCalibration(d.Identifier, d.Title, d.Description, Parameters(d))).ToList();

    public async Task<IReadOnlyList<ElementsHubCalibrationStatus>> GetCalibrationStatus(string deviceIdentifier, CancellationToken cancellationToken = default)
    {
        // GetProperty throws KeyNotFoundException when calibrations, calibrationKey or status is
        // missing. lastCalibrationTime is optional and is read only when it is a string.
        var status = await Get<JsonElement>(DevicePath(deviceIdentifier, "calibrations/status"), cancellationToken);
        return status.GetProperty("calibrations").EnumerateArray()
            .Select(c => new ElementsHubCalibrationStatus(
                c.GetProperty("calibrationKey").GetString(),
                ElementsHubValues.Text(c.GetProperty("status")),
                c.TryGetProperty("lastCalibrationTime", out var time) && time.ValueKind == JsonValueKind.String ? time.GetDateTimeOffset() : null))
            .ToList();
    }

    public async Task ExecuteCalibration(string deviceIdentifier, string calibrationKey, IEnumerable<ElementsHubParameter> parameters = null,
        CancellationToken cancellationToken = default)
    {
        // Nothing is read from the answer. A failure shows up as the exception from Send.
        using var response = await Send(HttpMethod.Post, DevicePath(deviceIdentifier, "calibrations"),
            new { calibrationKey, parameters = parameters?.Select(p => new { p.Key, p.Value }) }, cancellationToken);
    }

    public async Task<ElementsHubDeviceConfiguration> GetConfiguration(string deviceIdentifier, CancellationToken cancellationToken = default)
    {
        var configuration = await Get<JsonElement>(DevicePath(deviceIdentifier, "configuration"), cancellationToken);
        // Each field is taken only when it has the expected JSON kind: isLoaded must be true,
        // importedAt must be a string, and configuration must be an object, whose raw JSON text is
        // kept.
        return ElementsHubDeviceConfiguration.From(
            configuration.TryGetProperty("isLoaded", out var loaded) && loaded.ValueKind == JsonValueKind.True,
            configuration.TryGetProperty("importedAt", out var imported) && imported.ValueKind == JsonValueKind.String ? imported.GetDateTimeOffset() : null,
            configuration.TryGetProperty("configuration", out var content) && content.ValueKind == JsonValueKind.Object ? content.GetRawText() : null);
    }

    /// <summary>The device's <c>isTared</c> property; the hub does not report when it was tared.</summary>
    public async Task<ElementsHubTareStatus> GetTareStatus(string deviceIdentifier, CancellationToken cancellationToken = default)
        => new((await Get<JsonElement>(DevicePath(deviceIdentifier, "isTared"), cancellationToken)).ValueKind == JsonValueKind.True, null);

    /// <summary>Starts the device's live image stream and reads its frames until the caller cancels; the stream is stopped then.</summary>
    public async IAsyncEnumerable<ElementsHubLiveFrame> StreamLiveImage(string deviceIdentifier,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The start request sends an empty JSON object, and its answer is discarded at once. If
        // the request fails, the try block is never entered and no stop request is sent.
        using (await Send(HttpMethod.Post, LivePath(deviceIdentifier, "start"), new { }, cancellationToken))
        {
        }

        try
        {
            // Bypasses Send, so only the headers are awaited and the body is read line by line as
            // frames arrive. Errors here surface as HttpRequestException, not as
            // ElementsHubException.
            using var response = await _http.GetAsync($"{HubUrl.TrimEnd('/')}/v1/{LivePath(deviceIdentifier, "stream")}",
                HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            using var reader = new System.IO.StreamReader(await response.Content.ReadAsStreamAsync(cancellationToken));
            // In the server-sent event stream, an event line sets the type. That type stays in
            // force for later data lines until another event line replaces it.
            var type = "";
            while (await reader.ReadLineAsync(cancellationToken) is { } line)
            {
                if (line.StartsWith("event:", StringComparison.Ordinal))
                {
                    type = line[6..].Trim();
                    continue;
                }

                if (!line.StartsWith("data:", StringComparison.Ordinal))
                {
                    continue;
                }

                // The text after data: is parsed as one JSON object. A frame of type error ends
                // the stream with the hub's message or a default one.
                var frame = JsonDocument.Parse(line[5..]).RootElement;
                if (type == "error")
                {
                    throw new ElementsHubException("imageStream", frame.TryGetProperty("message", out var message) ? message.GetString() : "The live image stream failed.");
                }

                // data must hold the base64 image bytes. A missing mimeType gives null, and a
                // missing or non-string capturedAt gives the time the frame arrived.
                yield return new ElementsHubLiveFrame(
                    Convert.FromBase64String(frame.GetProperty("data").GetString()),
                    frame.TryGetProperty("mimeType", out var mimeType) ? mimeType.GetString() : null,
                    frame.TryGetProperty("capturedAt", out var captured) && captured.ValueKind == JsonValueKind.String ? captured.GetDateTimeOffset() : DateTimeOffset.UtcNow);
            }
        }
        finally
        {
            // Sent when the stream ends or the caller cancels. It uses CancellationToken.None so
            // the stop is still requested, and it does not throw on an error answer.
            using var stopped = await Send(HttpMethod.Delete, LivePath(deviceIdentifier, null), null, CancellationToken.None, throwOnError: false);
        }
    }

    public async Task<ShapeOverlay?> GetLiveOverlay(string deviceIdentifier, CancellationToken cancellationToken = default)
    {
        // Any status other than 200, such as 204 or 404, means there is no overlay and gives null.
        using var response = await Send(HttpMethod.Get, LivePath(deviceIdentifier, "overlay"), null, cancellationToken, throwOnError: false);
        return response.StatusCode == System.Net.HttpStatusCode.OK
            ? ShapeOverlays.Parse(await response.Content.ReadAsByteArrayAsync(cancellationToken))
            : null;
    }

    public async Task<ElementsHubLiveReadout?> GetLiveReadout(string deviceIdentifier, CancellationToken cancellationToken = default)
    {
        // Only a 200 answer is read. A missing Values list becomes empty, and a missing Decimals
        // becomes 2.
        using var response = await Send(HttpMethod.Get, LivePath(deviceIdentifier, "readout"), null, cancellationToken, throwOnError: false);
        if (response.StatusCode != System.Net.HttpStatusCode.OK)
        {
            return null;
        }

        var readout = await Read<ReadoutDto>(response, cancellationToken);
        return new ElementsHubLiveReadout(readout.Time,
            (readout.Values ?? []).Select(v => new ElementsHubLiveReadoutValue(v.Key, v.Label, v.Value, v.Unit, v.Decimals ?? 2, v.Saturated)).ToList(),
            readout.Note);
    }

    private async Task RefreshConnectedDevices(CancellationToken cancellationToken)
    {
        // The lists are compared in order using the devices' own equality. The field is replaced
        // first and the event fires only when something differed, so handlers read the new list.
        var devices = (await Get<List<DeviceDto>>("devices", cancellationToken)).Select(ToDevice).ToList();
        var changed = !devices.SequenceEqual(_connectedDevices);
        _connectedDevices = devices;
        if (changed)
        {
            ConnectedDevicesChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void Save(Action change)
    {
        // The change is applied to the shared settings object, and then the whole object is saved,
        // not just the changed field.
        change();
        ElementsHubSettingsStore.Save(_settings);
    }

    /// <summary>
    /// The identifier is escaped as one path segment, so "cam 1" with "configuration" gives
    /// devices/cam%201/configuration.
    /// </summary>
    private static string DevicePath(string deviceIdentifier, string path) => $"devices/{Uri.EscapeDataString(deviceIdentifier)}/{path}";

    /// <summary>
    /// A null action addresses the stream itself, which is what the DELETE uses. For "cam 1" and
    /// "start" the path is devices/cam%201/image-streams/live/start.
    /// </summary>
    private static string LivePath(string deviceIdentifier, string? action)
        => DevicePath(deviceIdentifier, action is null ? $"image-streams/{LiveSourceKey}" : $"image-streams/{LiveSourceKey}/{action}");

    /// <summary>
    /// Only the identifier, class and serial number are carried over.
    /// </summary>
    private static ElementsHubDevice ToDevice(DeviceDto device)
        => new() { Identifier = device.Identifier, DeviceClass = device.DeviceClass, SerialNumber = device.SerialNumber };

    /// <summary>
    /// A definition without parameters gives an empty list.
    /// </summary>
    private static IReadOnlyList<ElementsHubParameterDefinition> Parameters(DefinitionDto definition)
        => (definition.Parameters ?? []).Select(p => new ElementsHubParameterDefinition(p.Key, p.Type, p.Description)).ToList();

    private async Task<T> Get<T>(string path, CancellationToken cancellationToken)
    {
        // The response is disposed after reading. throwOnError stays true, so error answers throw.
        using var response = await Send(HttpMethod.Get, path, null, cancellationToken);
        return await Read<T>(response, cancellationToken);
    }

    /// <summary>
    /// A body that deserializes to null, such as the JSON literal null, becomes an emptyResponse
    /// ElementsHubException.
    /// </summary>
    private static async Task<T> Read<T>(HttpResponseMessage response, CancellationToken cancellationToken)
        => await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken)
           ?? throw new ElementsHubException("emptyResponse", "The Elements Hub sent an empty answer.");

    /// <summary>
    /// Sends one request; an unreachable hub and an error answer become an <see cref="ElementsHubException"/>
    /// carrying the hub's own message.
    /// </summary>
    private async Task<HttpResponseMessage> Send(HttpMethod method, string path, object? body, CancellationToken cancellationToken, bool throwOnError = true)
    {
        using var request = new HttpRequestMessage(method, $"{HubUrl.TrimEnd('/')}/v1/{path}");
        // Without a body the request has no content, as for GET and DELETE. A body is serialized
        // with the web options.
        if (body != null)
        {
            request.Content = JsonContent.Create(body, options: Json);
        }

        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            // Transport failures keep the original exception as inner. A cancellation by the
            // caller's own token is not caught and propagates unchanged.
            throw new ElementsHubException(ElementsHubException.Unreachable, $"The Elements Hub at {HubUrl} is not reachable: {ex.Message}", inner: ex);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // A TaskCanceledException while the caller's token is not cancelled comes from the
            // client timeout and is reported as TimedOut.
            throw new ElementsHubException(ElementsHubException.TimedOut, $"The Elements Hub at {HubUrl} did not answer in time.", inner: ex);
        }

        // The caller owns a returned response and must dispose it. With throwOnError false, even
        // an error answer is returned.
        if (response.IsSuccessStatusCode || !throwOnError)
        {
            return response;
        }

        using (response)
        {
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            string? hubMessage = null;
            try
            {
                // Expects an object with a message string. Anything else, including text that is
                // not JSON, falls back to the raw text, or to null when the text is blank.
                hubMessage = JsonDocument.Parse(text).RootElement.GetProperty("message").GetString();
            }
            catch (Exception)
            {
                hubMessage = string.IsNullOrWhiteSpace(text) ? null : text;
            }

            // The code is the numeric status as text, for example "404". The message is the hub's
            // own, or else "The Elements Hub answered 404.".
            throw new ElementsHubException(((int)response.StatusCode).ToString(), hubMessage ?? $"The Elements Hub answered {(int)response.StatusCode}.",
                hubMessage, statusCode: response.StatusCode);
        }
    }

    /// <summary>
    /// These positional records are filled through their constructors from the hub's camelCase
    /// JSON.
    /// </summary>
    private sealed record VersionDto(string Version);

    private sealed record DeviceClassDto(string Identifier, string Title, bool IsMock, string ImageUrl);

    private sealed record DeviceDto(string Identifier, string DeviceClass, string SerialNumber);

    private sealed record ScanDto(string Identifier, string Status, string? ErrorCode, string? ErrorMessage);

    private sealed record ParameterDto(string Key, string Type, string Description);

    private sealed record DefinitionDto(string Identifier, string Title, string Description, List<ParameterDto>? Parameters);

    private sealed record ReadoutValueDto(string Key, string Label, double Value, string? Unit, int? Decimals, bool Saturated);

    private sealed record ReadoutDto(DateTimeOffset Time, List<ReadoutValueDto>? Values, string? Note);

    private sealed record ProfileDto(string Identifier, string Title, string Description, string MeasurementKey, List<string>? MetricGroupKeys,
        string RequiredLicenceModuleId, bool IsLicensed, string LicenceStatus, DateTimeOffset? LicenceExpiresAt);
}
