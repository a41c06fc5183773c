using Microsoft.Extensions.Hosting;
using Zalralix.Services;

namespace Zalralix.Mcp;

/// <summary>
/// Starts the local MCP listener once the application runs and runs it for as long as the
/// process does; the controller decides per settings whether there is anything to serve.
/// </summary>
public sealed class McpServerHostedService : IHostedService
{
    private readonly McpServerController _controller;
    private readonly ISessionCoordinator _session;
    private readonly CancellationTokenSource _stopping = new();

    public McpServerHostedService(McpServerController controller, ISessionCoordinator session)
    {
        _controller = controller;
        _session = session;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Not awaited so host start-up is not held until sign-in; the task ends on its own when
        // stopping cancels it.
        _ = StartWhenSignedInAsync();
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Cancelling first ends a start still waiting for sign-in before the listener is stopped.
        await _stopping.CancelAsync();
        await _controller.StopAsync(cancellationToken);
    }

    /// <summary>
    /// A signed-out server answers programs on a database that has no user behind it: the
    /// tools answer "pick a database first", and a database-creating intent would do as
    /// it is asked -- as whoever is picked later. The listener therefore starts with the
    /// session rather than with the application.
    /// </summary>
    private async Task StartWhenSignedInAsync()
    {
        try
        {
            await _session.WaitUntilSignedIn(_stopping.Token);
            await _controller.StartAsync(_stopping.Token);
        }
        catch (OperationCanceledException)
        {
            // stopping
        }
    }
}
