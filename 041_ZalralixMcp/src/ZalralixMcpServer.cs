using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Protocol;
using Zalralix.Mcp.Tools;
using Zalralix.Services.Intents.Navigation;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.Mcp;

/// <summary>
///     MCP server (Streamable HTTP) inside the desktop process: its own web host on a local
///     listener, using the application's services.
/// </summary>
public sealed class ZalralixMcpServer
{
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Falls back to "0.0.0" when the assembly carries no informational version attribute.
    /// </summary>
    private static readonly string ServerVersion =
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? "0.0.0";

    private readonly IServiceProvider _appServices;
    private readonly ZalralixMcpOptions _options;
    private readonly McpAccess _access;
    private WebApplication? _app;

    public ZalralixMcpServer(IServiceProvider appServices, ZalralixMcpOptions options, McpAccess access)
    {
        _appServices = appServices;
        _options = options;
        _access = access;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (!_options.Enabled)
        {
            RLog.Info("MCP server disabled by configuration - not starting.");
            return;
        }

        // Captured before the web host starts so the application's cultures can be restored
        // afterwards.
        CultureInfo culture = CultureInfo.CurrentCulture;
        CultureInfo uiCulture = CultureInfo.CurrentUICulture;

        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        // Bound to the IPv4 loopback only, so the port is not reachable from other machines.
        builder.WebHost.UseUrls($"http://127.0.0.1:{_options.Port}");
        // The MCP host does not add logging providers of its own; the messages here go through
        // RLog.
        builder.Logging.ClearProviders();

        BridgeSingletons(builder.Services);
        builder.Services.AddSingleton<McpMeasurementCollector>();
        // Resolved from the singleton, so the hosted service and any consumer of the collector
        // share one instance.
        builder.Services.AddHostedService(provider => provider.GetRequiredService<McpMeasurementCollector>());

        // Consent for external callers, when the application provides one.
        _access.Consent = _appServices.GetService<global::Zalralix.Services.Intents.ExternalCallerConsent>();

        // Rights per intent name, shared by the list and call filters.
        System.Collections.Generic.Dictionary<string, global::Zalralix.Services.Intents.IntentRight> intentRights =
            (_appServices.GetService<global::Zalralix.Services.Intents.IntentCatalog>()?.Intents
                ?? System.Array.Empty<global::Zalralix.Services.Intents.IntentDescriptor>())
            .ToDictionary(static descriptor => descriptor.Name, static descriptor => descriptor.Right, StringComparer.Ordinal);

        // Streamable HTTP on the local listener only.
        IMcpServerBuilder mcpBuilder = builder.Services
            .AddMcpServer(server => { server.ServerInfo = new Implementation { Name = "Zalralix", Version = ServerVersion }; })
            .WithHttpTransport(transport =>
            {
                // Sessions idle longer than this are dropped.
                transport.IdleTimeout = IdleTimeout;

                // A session runs until it ends on its own or its access is revoked.
                transport.RunSessionHandler = async (http, server, cancellationToken) =>
                {
                    // Falls back to a fresh id when the transport gives none, so Open and Close
                    // still pair on one key.
                    string session = server.SessionId ?? Guid.NewGuid().ToString("N");
                    McpStoredKey? key = _access.KeyOf(http.User);
                    // A caller without a stored key gets no session run at all.
                    if (key == null)
                    {
                        return;
                    }
                    CancellationToken revocation = _access.Open(key, server, session);
                    // Access already revoked at open: the session ends before it runs.
                    if (revocation.IsCancellationRequested)
                    {
                        return;
                    }
                    using CancellationTokenSource revoked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, revocation);
                    try
                    {
                        // Runs until the client ends, the host stops or the key is revoked,
                        // whichever comes first.
                        await server.RunAsync(revoked.Token);
                    }
                    catch (OperationCanceledException) when (revoked.IsCancellationRequested)
                    {
                        // Session ended or access revoked - nothing more to do.
                    }
                    finally
                    {
                        // Always unregisters the session, also after a failure or a revocation.
                        _access.Close(session);
                    }
                };
            })
            .WithRequestFilters(filters =>
            {
                // Client hiding (what list requests show): tools, resources, templates.
                filters.AddListToolsFilter(McpRequestGuard.ListFilter(_access, intentRights));
                // Resources and templates are filtered by access alone; intent rights only apply
                // to tools.
                filters.AddListResourcesFilter(McpRequestGuard.ListResourcesFilter(_access));
                filters.AddListResourceTemplatesFilter(McpRequestGuard.ListResourceTemplatesFilter(_access));

                // Execution: refused with an error, decided by the same guard as the lists.
                filters.AddCallToolFilter(McpRequestGuard.CallFilter(_access, intentRights));
                // The list filters and these call filters use the same guard, so a hidden tool
                // also cannot be called.
                filters.AddReadResourceFilter(McpRequestGuard.ReadResourceFilter(_access));

                // Tool failures go out as errors carrying their message.
                filters.AddCallToolFilter(ToolErrors.Filter);

                // Tool calls are checked against the licence; server info always stays callable.
                if (_appServices.GetService<global::Zalralix.Services.IZalralixLicence>() is { } licence)
                {
                    // Read from the catalog again here; with no catalog only get_server_info is in
                    // the set.
                    System.Collections.Generic.IEnumerable<string>? intentNames =
                        _appServices.GetService<global::Zalralix.Services.Intents.IntentCatalog>()?.Intents.Select(static descriptor => descriptor.Name);
                    // get_server_info is added so the server can still be identified when the
                    // licence blocks everything else.
                    filters.AddCallToolFilter(LicenceToolFilter.For(licence,
                        (intentNames ?? Array.Empty<string>()).Append("get_server_info").ToHashSet(StringComparer.Ordinal)));
                }
            })
            .WithTools<ServerInfoTool>()
            .WithTools<MeasurementTools>()
            .WithTools<DeviceTools>()
            .WithTools<RecentMeasurementsTools>()
            .WithResources<RecentMeasurementsResource>();

        // Intent tools, when the application provides intents.
        global::Zalralix.Services.Intents.IntentCatalog? catalog = _appServices.GetService<global::Zalralix.Services.Intents.IntentCatalog>();
        // Intent tools need both a catalog and a runner; with either missing neither intent nor
        // window tools are added.
        if (catalog != null)
        {
            global::Zalralix.Services.Intents.IIntentRunner? intentRunner = _appServices.GetService<global::Zalralix.Services.Intents.IIntentRunner>();
            if (intentRunner != null)
            {
                mcpBuilder.WithTools(
                    IntentTools.Create(catalog, intentRunner, _appServices.GetService<INavigationSurfaces>(), _access));

                // Window tools only where navigation exists.
                if (_appServices.GetService<NavigateHandler>() != null)
                {
                    // Depends on NavigateHandler, which BridgeSingletons only registers when
                    // navigation surfaces exist too.
                    mcpBuilder.WithTools<WindowTools>();
                }
            }
        }

        // All registrations must be done by now; the built container cannot take more.
        _app = builder.Build();

        // Request guard in front of the MCP endpoint.
        _app.Use(next => McpRequestGuard.Middleware(next, _access, _options.Port));

        // Mapped after the guard middleware, so every MCP request passes through the guard first.
        _app.MapMcp();
        await _app.StartAsync(cancellationToken);
        // Restored after StartAsync, since starting the host can leave the thread cultures
        // changed; the defaults also cover new threads.
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = uiCulture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = uiCulture;
        RLog.Info("MCP server listening on http://127.0.0.1:{Port}.", _options.Port);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_app == null)
        {
            return;
        }
        // Stop before dispose lets hosted services such as the collector shut down in order.
        await _app.StopAsync(cancellationToken);
        await _app.DisposeAsync();
        _app = null;
        // Runs after the host has stopped, so no new session can open between closing and
        // clearing.
        _access.CloseAll();
    }

    /// <summary>
    ///     The MCP host is its own IHost with its own service tree, yet the tools use the
    ///     application's services - the same instances, not copies.
    /// </summary>
    private void BridgeSingletons(IServiceCollection services)
    {
        // Required: StartAsync throws here when the application lacks one of these three services.
        services.AddSingleton(_appServices.GetRequiredService<global::Zalralix.Services.IElementsHubService>());
        services.AddSingleton(_appServices.GetRequiredService<global::Zalralix.Services.IMeasurementService>());
        services.AddSingleton(_appServices.GetRequiredService<global::Zalralix.Services.IComparisonService>());

        // Optional: only bridged when the application has it.
        global::Zalralix.Services.ICategoryService? categories = _appServices.GetService<global::Zalralix.Services.ICategoryService>();
        if (categories != null)
        {
            services.AddSingleton(categories);
        }

        // Likewise optional.
        global::Zalralix.Services.ITopographyExportService? topography = _appServices.GetService<global::Zalralix.Services.ITopographyExportService>();
        if (topography != null)
        {
            services.AddSingleton(topography);
        }

        // Navigation surfaces and handler, only together.
        if (_appServices.GetService<INavigationSurfaces>() is { } surfaces && _appServices.GetService<NavigateHandler>() is { } navigate)
        {
            services.AddSingleton(surfaces);
            services.AddSingleton(navigate);
        }
        // Lets tools and the guard see the same options instance the server was started with.
        services.AddSingleton(_options);
    }
}
