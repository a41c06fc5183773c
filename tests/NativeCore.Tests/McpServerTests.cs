/*
 * Starts the MCP server the way the desktop host does and talks to it over HTTP on a loopback
 * port. InitializeAsync writes a settings file that enables the server on a free port and
 * registers the application services, two of them throwing on any call. It then builds the
 * provider, starts every hosted service and waits for the controller to report that it is running.
 * The tests create keys with given rights through the controller and check tool listing, tool
 * calls, the per-key call log and the refusal of unknown keys. DisposeAsync stops the hosted
 * services before disposing the provider and deleting the folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ModelContextProtocol.Client;
using Zalralix.Mcp;
using Zalralix.Services;
using Zalralix.Services.Intents;

namespace NativeCore.Tests;

/// <summary>The MCP server as the desktop host starts it: registered, then started by its hosted service once signed in.</summary>
public sealed class McpServerTests : IAsyncLifetime
{
    private readonly string _settings = Directory.CreateTempSubdirectory("mcp-").FullName;
    /// <summary>
    /// The port is picked once per test instance and written into the settings before the server
    /// starts.
    /// </summary>
    private readonly int _port = FreePort();
    private ServiceProvider _services = null!;
    private McpServerController _controller = null!;

    public async Task InitializeAsync()
    {
        // Doubled braces make {{_port}} the interpolation and leave single braces as JSON.
        File.WriteAllText(Path.Combine(_settings, "mcp-settings.json"), $$"""{ "Enabled": true, "Port": {{_port}} }""");

        var services = new ServiceCollection();
        services.AddSingleton<IElementsHubService, NoOpElementsHubService>();
        // These services throw on any call, so a tool that reaches them fails the test.
        services.AddSingleton(Unused<IMeasurementService>());
        services.AddSingleton(Unused<IComparisonService>());
        services.AddSingleton<ISessionCoordinator, NoOpSessionCoordinator>();
        // Registers the server against the temporary settings folder, including the hosted service
        // that starts it.
        services.AddZalralixMcp(_settings);
        _services = services.BuildServiceProvider();
        _controller = _services.GetRequiredService<McpServerController>();

        foreach (var hosted in _services.GetServices<IHostedService>())
            await hosted.StartAsync(CancellationToken.None);
        // Polls up to 100 times, 100 ms apart (about 10 seconds), since the server may still be
        // coming up after StartAsync returns.
        for (var wait = 0; !_controller.IsRunning && wait < 100; wait++)
            await Task.Delay(100);
        // On a timeout the controller's last error becomes the failure message.
        Assert.True(_controller.IsRunning, _controller.LastError);
    }

    public async Task DisposeAsync()
    {
        // Hosted services are stopped before the provider that owns them is disposed.
        foreach (var hosted in _services.GetServices<IHostedService>())
            await hosted.StopAsync(CancellationToken.None);
        await _services.DisposeAsync();
        Directory.Delete(_settings, true);
    }

    [Fact]
    public async Task A_stored_key_lists_the_tools_and_calls_one()
    {
        // The returned key string is sent as a bearer token, and the controller keeps its own
        // record of the key.
        var key = await _controller.CreateKeyAsync("test", IntentCallerRights.ReadOnly);
        await using var client = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = new Uri($"http://127.0.0.1:{_port}/"),
            AdditionalHeaders = new Dictionary<string, string> { ["Authorization"] = "Bearer " + key },
        }));

        var tools = await client.ListToolsAsync();
        Assert.Contains(tools, tool => tool.Name == "get_server_info");
        Assert.Contains(tools, tool => tool.Name == "list_measurement_bundles");

        var result = await client.CallToolAsync("get_server_info");
        Assert.NotEqual(true, result.IsError);
        Assert.Contains("Zalralix", result.Content.OfType<ModelContextProtocol.Protocol.TextContentBlock>().Single().Text);
        // The controller logs each call against the key, here the only one created, with its tool
        // and its outcome.
        Assert.Contains(_controller.Calls(_controller.Keys.Single().Id), call => call.Tool == "get_server_info" && call.Outcome == "ok");
    }

    [Fact]
    public async Task A_key_without_the_read_right_sees_and_calls_only_the_server_info()
    {
        // With no rights, listing shows only get_server_info, and calling a read tool comes back
        // as a tool error rather than a transport failure.
        var key = await _controller.CreateKeyAsync("none", IntentCallerRights.None);
        await using var client = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = new Uri($"http://127.0.0.1:{_port}/"),
            AdditionalHeaders = new Dictionary<string, string> { ["Authorization"] = "Bearer " + key },
        }));

        Assert.Equal(["get_server_info"], (await client.ListToolsAsync()).Select(tool => tool.Name));
        var refused = await client.CallToolAsync("list_measurement_bundles");
        Assert.True(refused.IsError);
        Assert.Contains("does not have the right", refused.Content.OfType<ModelContextProtocol.Protocol.TextContentBlock>().Single().Text);
    }

    [Fact]
    public async Task A_call_without_a_stored_key_is_refused()
    {
        using var http = new HttpClient();
        // A hand-built initialize request, so the test can send it with no Authorization header or
        // with a bearer value that matches no key.
        var initialize = """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","capabilities":{},"clientInfo":{"name":"t","version":"1"}}}""";

        foreach (var authorization in new[] { null, "Bearer omx_not-a-stored-key" })
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{_port}/") { Content = new StringContent(initialize, System.Text.Encoding.UTF8, "application/json") };
            // Both media types are accepted, as the MCP streamable HTTP transport requires of
            // clients.
            request.Headers.Accept.ParseAdd("application/json");
            request.Headers.Accept.ParseAdd("text/event-stream");
            // TryAddWithoutValidation sends the header text exactly as given.
            if (authorization != null) request.Headers.TryAddWithoutValidation("Authorization", authorization);
            using var response = await http.SendAsync(request);
            // The refusal comes as an HTTP status, before any MCP response.
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        }
    }

    private static int FreePort()
    {
        // Port 0 asks the system for any free loopback port; the listener is disposed straight
        // away, so the number is free only until something else binds it.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>A service the tools under test never reach; any call to it fails the test.</summary>
    private static T Unused<T>() where T : class => DispatchProxy.Create<T, UnusedProxy>();

    /// <summary>
    /// DispatchProxy needs a class with a parameterless constructor; every call through the proxy
    /// lands in Invoke and throws.
    /// </summary>
    public class UnusedProxy : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            throw new InvalidOperationException($"{targetMethod?.Name} is not used by this test.");
    }
}
