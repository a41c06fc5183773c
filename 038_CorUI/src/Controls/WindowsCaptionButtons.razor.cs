using CorUI.Services.Window;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace CorUI.Controls;

/// <summary>
/// Windows caption buttons (minimize/maximize/close) for borderless
/// windows. Each button posts a "corui:" message through the WebView2
/// host bridge, which the host turns into the matching window command.
/// Buttons are removed from focus order (tabindex=-1) because this control is
/// part of the title bar chrome and isn't part of the app's tab sequence.
/// Visibility honors <see cref="WindowConfiguration"/>'s ShowMinimizeButton /
/// ShowMaximizeButton / ShowCloseButton together with CanMinimize /
/// CanMaximize / CanResize; without a window every button is shown.
/// </summary>
public class WindowsCaptionButtons : ComponentBase {
    [Inject] private IWindowContext WindowContext { get; set; } = default!;

    /// <summary>
    /// Without an available window the config is null and every Show* below falls back to true.
    /// </summary>
    private WindowConfiguration? Config => WindowContext.IsAvailable ? WindowContext.Config : null;
    private bool ShowMinimize => (Config?.ShowMinimizeButton ?? true) && (Config?.CanMinimize ?? true);
    /// <summary>
    /// Maximize also hides when the window can't be resized, since maximizing would resize it.
    /// </summary>
    private bool ShowMaximize => (Config?.ShowMaximizeButton ?? true)
                                 && (Config?.CanMaximize ?? true)
                                 && (Config?.CanResize ?? true);
    /// <summary>
    /// Close ignores the Can* flags; only ShowCloseButton hides it.
    /// </summary>
    private bool ShowClose => Config?.ShowCloseButton ?? true;

    /// <summary>
    /// The buttons are static markup with inline onclick handlers, so clicks never round-trip
    /// through Blazor; outside WebView2 the optional chaining makes them do nothing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder) {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "cor-window-controls");
        if (ShowMinimize) {
            __builder.AddMarkupContent(2,
                "<button class=\"cor-window-control minimize\" tabindex=\"-1\" aria-label=\"Minimize\" "
                + "onclick=\"window.chrome?.webview?.postMessage('corui:minimize')\">"
                + "<svg width=\"10\" height=\"10\" viewBox=\"0 0 10 10\" aria-hidden=\"true\">"
                + "<path d=\"M0 5h10\" stroke=\"currentColor\" stroke-width=\"1\"></path></svg></button>");
        }
        // Both the maximize and restore glyphs are always emitted; stylesheet rules pick which one
        // shows.
        if (ShowMaximize) {
            __builder.AddMarkupContent(3,
                "<button class=\"cor-window-control maximize\" tabindex=\"-1\" aria-label=\"Maximize\" "
                + "onclick=\"window.chrome?.webview?.postMessage('corui:maximize')\">"
                + "<svg class=\"glyph-maximize\" width=\"10\" height=\"10\" viewBox=\"0 0 10 10\" aria-hidden=\"true\">"
                + "<rect x=\"0.5\" y=\"0.5\" width=\"9\" height=\"9\" rx=\"1.5\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1\"></rect></svg>\r\n            "
                + "<svg class=\"glyph-restore\" width=\"10\" height=\"10\" viewBox=\"0 0 10 10\" aria-hidden=\"true\">"
                + "<path d=\"M2.5 2.5V1.5a1 1 0 0 1 1-1h5a1 1 0 0 1 1 1v5a1 1 0 0 1-1 1h-1\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1\"></path>"
                + "<rect x=\"0.5\" y=\"2.5\" width=\"7\" height=\"7\" rx=\"1\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1\"></rect></svg></button>");
        }
        if (ShowClose) {
            __builder.AddMarkupContent(4,
                "<button class=\"cor-window-control close\" tabindex=\"-1\" aria-label=\"Close\" "
                + "onclick=\"window.chrome?.webview?.postMessage('corui:close')\">"
                + "<svg width=\"10\" height=\"10\" viewBox=\"0 0 10 10\" aria-hidden=\"true\">"
                + "<path d=\"M0 0l10 10M10 0L0 10\" stroke=\"currentColor\" stroke-width=\"1\"></path></svg></button>");
        }
        __builder.CloseElement();
    }
}
