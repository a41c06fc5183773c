/*
 * Launches the built hub with dotnet on a free loopback port and points its local application data
 * at a temporary or given folder. It captures the hub's console output and offers HTTP helpers for
 * JSON reads, posts, connecting a device and reading server-sent events. The constructor blocks
 * until the version endpoint answers, or throws with the captured output. SharedHub keeps one such
 * process for all tests of the hub collection and deletes its data folder on dispose; other tests
 * create and dispose hubs of their own.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace Hub.Tests;

/// <summary>
/// Starts the built hub as its own process on a free loopback port, with its local app data in a
/// temporary folder, and waits until it answers.
/// </summary>
public sealed class HubProcess : IDisposable
{
    /// <summary>
    /// Reads an assembly metadata attribute of the test assembly by key; Single throws when the key
    /// is missing or repeated, so HubDll and HubDirectory must each be defined exactly once.
    /// </summary>
    private static string Metadata(string key) => typeof(HubProcess).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(attribute => attribute.Key == key).Value!;

    public Process Process { get; }
    public HttpClient Client { get; }
    public string DataDirectory { get; }
    private readonly StringBuilder _output = new();

    public HubProcess(string? dataDirectory = null, bool fromBuildOutput = false)
    {
        // With no folder given, a new temporary one is created; passing an existing folder lets a
        // second hub start on the data a previous hub left behind.
        DataDirectory = dataDirectory ?? Directory.CreateTempSubdirectory("hub-tests-").FullName;
        var port = FreePort();
        // The working directory is the folder of the hub DLL when fromBuildOutput is set,
        // otherwise the HubDirectory metadata; standard input is redirected too, so the hub gets
        // its own stream rather than the test runner's.
        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = fromBuildOutput ? Path.GetDirectoryName(Metadata("HubDll")) : Metadata("HubDirectory"),
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add(Metadata("HubDll"));
        start.ArgumentList.Add("--urls");
        start.ArgumentList.Add($"http://127.0.0.1:{port}");
        // Shortens the measurement-run reconnect interval to 200 ms, which lets a resumed run find
        // its device quickly in tests.
        start.ArgumentList.Add("--MeasurementRuns:ReconnectIntervalMs=200");
        // On Linux, .NET resolves local application data from XDG_DATA_HOME, so the hub's data
        // goes to DataDirectory.
        start.Environment["XDG_DATA_HOME"] = DataDirectory;
        Process = Process.Start(start)!;
        // Both streams append to one buffer under a lock because the handlers run on background
        // threads; a null Data at the end of a stream adds an empty line.
        Process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        Process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        // Asynchronous reading starts only after the handlers are attached, so no line is lost;
        // draining both pipes also keeps the hub from blocking on a full pipe.
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
        // The base address ends in a slash, so relative paths such as v1/devices are appended to
        // it rather than replacing its last segment.
        Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/"), Timeout = TimeSpan.FromSeconds(30) };
        WaitUntilAnswering();
    }

    public string Output { get { lock (_output) return _output.ToString(); } }

    /// <summary>
    /// Polls the version endpoint every 100 ms for up to 60 seconds. Connection errors arrive
    /// wrapped in AggregateException through .Result and are ignored; if the process has exited,
    /// the wait ends at once with its output.
    /// </summary>
    private void WaitUntilAnswering()
    {
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < deadline)
        {
            if (Process.HasExited)
                throw new InvalidOperationException("The hub exited at start:\n" + Output);
            try
            {
                if (Client.GetAsync("v1/system/version").Result.IsSuccessStatusCode)
                    return;
            }
            catch (AggregateException)
            {
            }
            Thread.Sleep(100);
        }
        throw new TimeoutException("The hub did not answer:\n" + Output);
    }

    /// <summary>
    /// Binding to port 0 makes the OS assign a free loopback port; the number is read and the
    /// listener stopped, so the hub can bind it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Fails the test with the path, numeric status and body when the status is not a success, and
    /// otherwise parses the body as JSON.
    /// </summary>
    public async Task<JsonElement> Json(string path)
    {
        var response = await Client.GetAsync(path);
        Assert.True(response.IsSuccessStatusCode, $"GET {path}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    public async Task<HttpResponseMessage> Post(string path, object body)
        => await Client.PostAsJsonAsync(path, body);

    /// <summary>Scans the class and connects the first device found; returns its identifier.</summary>
    public async Task<string> Connect(string deviceClass)
    {
        // A device of the class that is already connected is reused, so tests sharing a hub do not
        // connect duplicates. Otherwise a scan is started or joined, and available devices are
        // polled every 100 ms for 20 seconds; the first match is connected and the identifier from
        // the connect response is returned.
        var connected = (await Json("v1/devices")).EnumerateArray()
            .FirstOrDefault(device => device.GetProperty("deviceClass").GetString() == deviceClass);
        // FirstOrDefault over JsonElement gives a default element with ValueKind Undefined when
        // nothing matches, so Object marks a hit.
        if (connected.ValueKind == JsonValueKind.Object)
            return connected.GetProperty("identifier").GetString()!;
        // A scan of the class that is still running answers 409 and goes on finding devices.
        var scan = await Post("v1/device-scans", new { deviceClass });
        Assert.True(scan.IsSuccessStatusCode || scan.StatusCode == HttpStatusCode.Conflict, await scan.Content.ReadAsStringAsync());
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            var available = (await Json("v1/available-devices")).EnumerateArray()
                .FirstOrDefault(device => device.GetProperty("deviceClass").GetString() == deviceClass);
            if (available.ValueKind == JsonValueKind.Object)
            {
                var response = await Post("v1/devices", new { deviceIdentifier = available.GetProperty("identifier").GetString() });
                Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
                return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("identifier").GetString()!;
            }
            Assert.True(DateTime.UtcNow < deadline, $"No {deviceClass} found.");
            await Task.Delay(100);
        }
    }

    /// <summary>Reads server-sent event lines until one matches or the time is up.</summary>
    public async Task<string> ReadEvents(string path, Func<string, bool> until, Func<Task>? whileOpen = null, string? lastEventId = null)
    {
        // One 20 second token bounds the request and every line read, so a stream that never sends
        // a matching line ends in cancellation rather than hanging.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        // Last-Event-ID is the server-sent events header for naming the last event the client has
        // seen.
        if (lastEventId != null)
            request.Headers.Add("Last-Event-ID", lastEventId);
        // ResponseHeadersRead returns as soon as the headers arrive, so the body can be read line
        // by line as it streams instead of being buffered to its end.
        using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation.Token);
        Assert.Equal("text/event-stream", response.Content.Headers.ContentType?.MediaType);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(cancellation.Token));
        // whileOpen runs once the stream is already open, so whatever it triggers is sent on a
        // stream the client is subscribed to.
        if (whileOpen != null)
            await whileOpen();
        var text = new StringBuilder();
        while (await reader.ReadLineAsync(cancellation.Token) is { } line)
        {
            text.AppendLine(line);
            // The matching line is appended before the loop stops; the end of the stream also ends
            // the loop and returns whatever was read.
            if (until(line))
                break;
        }
        return text.ToString();
    }

    public bool WaitForExit(TimeSpan timeout) => Process.WaitForExit(timeout);

    private bool _disposed;

    /// <summary>
    /// A second call does nothing. A hub that is still running is killed along with its child
    /// processes and given 10 seconds to exit.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        Client.Dispose();
        if (!Process.HasExited)
        {
            Process.Kill(entireProcessTree: true);
            Process.WaitForExit(10000);
        }
        Process.Dispose();
    }
}

/// <summary>One hub for the tests of the collection, started once.</summary>
public sealed class SharedHub : IDisposable
{
    /// <summary>
    /// The hub starts when xUnit creates the collection fixture, so it runs once for all tests of
    /// the collection.
    /// </summary>
    public HubProcess Hub { get; } = new();

    public void Dispose()
    {
        Hub.Dispose();
        // An IOException while deleting the folder, for instance over files still in use, is
        // swallowed so disposal does not fail.
        try { Directory.Delete(Hub.DataDirectory, recursive: true); } catch (IOException) { }
    }
}

/// <summary>
/// Test classes marked Collection("hub") share the one SharedHub, and xUnit does not run tests of
/// the same collection in parallel.
/// </summary>
[CollectionDefinition("hub")]
public sealed class HubCollection : ICollectionFixture<SharedHub>;
