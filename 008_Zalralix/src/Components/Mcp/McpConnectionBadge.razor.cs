using CorUI;
using CorUI.Controls;
using CorUI.Services;
using CorUI.Services.Alert;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Helpers;
using Zalralix.Pages;
using Zalralix.Services;
using Zalralix.Services.Intents;

namespace Zalralix.Components.Mcp;

/// <summary>
/// Shows which programs are connected to the MCP server; a click opens the MCP settings.
///
/// It stays out of sight while nothing is connected, unless <see cref="ShowServerState"/> asks
/// for the server's state.
/// </summary>
public class McpConnectionBadge : ComponentBase, IDisposable
{
    /// <summary>Extra classes, for the caller's positioning and sizing.</summary>
    [Parameter]
    public string? Class { get; set; }

    /// <summary>
    /// Shows the badge also with nothing connected: whether the server is ready, or why it did not
    /// start. With connections, it counts clients instead of naming the programs. Off by default.
    /// </summary>
    [Parameter]
    public bool ShowServerState { get; set; }

    [Inject]
    private IStringLocalizer<Global> L { get; set; } = null!;

    [Inject]
    private IMcpServerController Mcp { get; set; } = null!;

    /// <summary>
    /// Changed may be raised off the render thread; InvokeAsync moves the render onto the
    /// component's dispatcher. Dispose takes the handler off again, so the service does not keep
    /// this component alive.
    /// </summary>
    protected override void OnInitialized() => Mcp.Changed += OnChanged;

    private void OnChanged() => InvokeAsync(StateHasChanged);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When MCP is not available, nothing is rendered at all, not even the server state.
        if (!Mcp.IsAvailable) return;

        var connections = Mcp.Connections;
        if (connections.Count == 0)
        {
            // A running server wins over a stored error, so an old LastError is not shown once the
            // server runs.
            if (ShowServerState && Mcp.IsRunning)
            {
                builder.OpenElement(8, "button");
                builder.AddAttribute(9, "class", "mcp-badge idle " + Class);
                builder.AddAttribute(10, "title", L["No program is connected. Click to open the MCP settings."]);
                builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSettings));
                builder.AddAttribute(12, "b-elyo7xxkb2");
                builder.AddMarkupContent(13, "<span class=\"mcp-badge-dot\" b-elyo7xxkb2></span>\n            ");
                builder.AddContent(14, L["MCP ready · port {0}", Mcp.Port]);
                builder.CloseElement();
            }
            else if (ShowServerState && Mcp.Enabled && Mcp.LastError is { } error)
            {
                // An enabled server that failed to start (e.g. the port is taken) cannot be
                // reached by any program; this is where it is visible.
                builder.OpenElement(15, "button");
                builder.AddAttribute(16, "class", "mcp-badge failed " + Class);
                builder.AddAttribute(17, "title",
                    $"{error}\n{L["Click to open the MCP settings."]}");
                builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSettings));
                builder.AddAttribute(19, "b-elyo7xxkb2");
                builder.AddMarkupContent(20, "<span class=\"mcp-badge-dot\" b-elyo7xxkb2></span>\n            ");
                builder.AddContent(21, L["MCP: not started on port {0}", Mcp.Port]);
                builder.CloseElement();
            }

            return;
        }

        // One key may have several connections, so the programs are the distinct key names. Two
        // connections with the same key still name the one program.
        var programs = connections.Select(connection => connection.KeyName).Distinct().ToList();
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "mcp-badge " + Class);
        builder.AddAttribute(2, "title", Tooltip(connections));
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSettings));
        builder.AddAttribute(4, "b-elyo7xxkb2");
        builder.AddMarkupContent(5, "<span class=\"mcp-badge-dot\" b-elyo7xxkb2></span>");
        if (ShowServerState)
        {
            // With the server state shown, the connections are counted; otherwise the programs
            // are named.
            builder.AddContent(6, L.Plural(connections.Count, "MCP: {0} client connected", "MCP: {0} clients connected"));
        }
        else
        {
            // With exactly one program, its key name is shown. With two or more, only the count is
            // shown.
            builder.AddContent(7, programs.Count == 1
                ? L["MCP: {0} connected", programs[0]]
                : L["MCP: {0} programs connected", programs.Count]);
        }

        builder.CloseElement();
    }

    /// <summary>
    /// There is one line per connection, not per program; the client is added only when known. The
    /// time is local, in hours and minutes, for example "Lab key (client) · since 14:05".
    /// </summary>
    private string Tooltip(IReadOnlyList<McpConnectionInfo> connections) =>
        string.Join("\n", connections.Select(connection =>
            $"{connection.KeyName}{(connection.Client is null ? "" : $" ({connection.Client})")}" +
            $" · {L["since {0}", connection.Since.ToLocalTime().ToString("HH:mm")]}"))
        + "\n" + L["Click to see the key and its calls."];

    private async Task OpenSettings()
    {
        // The page is requested before the window opens, so Settings can show its MCP page whether
        // it is opened new or an open window is brought to the front.
        Settings.RequestMcpPage();
        await CorWindow.OpenOrShow<Settings>();
    }

    public void Dispose() => Mcp.Changed -= OnChanged;
}
