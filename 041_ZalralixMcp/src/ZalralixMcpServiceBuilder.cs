using Microsoft.Extensions.DependencyInjection;
using Zalralix.Services;

namespace Zalralix.Mcp;

/// <summary>
///     DI wiring for MCP: configuration, controller (behind <see cref="IMcpServerController" />) and the hosted service that
///     starts the server if configured.
/// </summary>
public static class ZalralixMcpServiceBuilder
{
    /// <summary>
    ///     Registers MCP - like every service addition <b>before the container is built</b>:
    ///     everything the MCP host needs is then an ordinary singleton.
    /// </summary>
    public static void AddZalralixMcp(this IServiceCollection services, string settingsDirectory)
    {
        // A single instance bound to the settings directory given at registration.
        services.AddSingleton(new McpConfiguration(settingsDirectory));
        services.AddSingleton<McpServerController>();
        // Forwards the interface to the concrete singleton so both resolve to one controller.
        services.AddSingleton<IMcpServerController>(provider => provider.GetRequiredService<McpServerController>());
        // Started with the container's hosts; whether the server actually runs is decided at start
        // time.
        services.AddHostedService<McpServerHostedService>();
    }
}
