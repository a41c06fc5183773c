using CorUI;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Zalralix.Services.Gloss;

namespace Zalralix.Components;

/// <summary>
/// Modal dialog showing the gloss heightmap graphs in every orientation (Left,
/// Right, Relief). Shared across HOME / Analysis / Overview so any one of the
/// three maps can be expanded without duplicating the small inline section.
///
/// The dialog renders <see cref="HeightmapGraphsSection"/> in <c>enlarged</c>
/// mode and drops its three per-orientation controls, keeping only the composed
/// metrics row (W / R / E) at the bottom. Cursor line state mirrors the inline
/// section via <see cref="HeightmapGraphsSection.CursorSnapshot"/> +
/// <c>InitialCursor</c>, so navigation behaviour matches the inline variant.
/// </summary>
public class HeightmapEnlargedDialog : CorDialog
{
    // Default to a much larger dialog than the CorDialog base default (600×300)
    // since this modal needs to fit three heightmaps + three profiles per side
    // + the controls + the 3-line metrics row without scrollbars. The user can
    // still resize via the dialog's standard size control.
    public override int Width { get; set; } = 1400;
    public override int Height { get; set; } = 900;
    /// <summary>
    /// Caps how far the user can resize the dialog; the defaults of 1400×900 sit inside the
    /// 1900×1200 limits.
    /// </summary>
    public override int? MaxWidth { get; set; } = 1900;
    public override int? MaxHeight { get; set; } = 1200;

    /// <summary>Full compact measurement. Required.</summary>
    [Parameter] public CompactMeasurement? Measurement { get; set; }

    /// <summary>Pre-loaded gloss plot data (stripped of parent execution wrapper). Required.</summary>
    [Parameter] public GlossPlot3DData? Plot { get; set; }

    /// <summary>Profile descriptor. Drives labels and metric selection.</summary>
    [Parameter] public HeightmapMetricDescriptor? Descriptor { get; set; }

    /// <summary>
    /// Optional cursor snapshot captured from the inline section before the user
    /// enlarged it. When set, the dialog re-opens with the same line position and
    /// orientation so enlarging/closing does not reset the user's view.
    /// </summary>
    [Parameter] public HeightmapCursor? Cursor { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so Blazor's diff can match frames across renders;
        // keep them constant and increasing when adding parameters.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "heightmap-enlarged");
        builder.OpenComponent<HeightmapGraphsSection>(2);
        builder.AddComponentParameter(3, "Measurement", Measurement);
        builder.AddComponentParameter(4, "Plot", Plot);
        builder.AddComponentParameter(5, "Descriptor", Descriptor);
        // Passing a null Cursor leaves the section to choose its own starting line; a non-null
        // snapshot restores position, orientation and any Free-line endpoints.
        builder.AddComponentParameter(6, "InitialCursor", Cursor);
        // Enlarged mode makes the section drop its per-orientation controls and show only the
        // composed metrics row.
        builder.AddComponentParameter(7, "Enlarged", true);
        // Closing goes through the embedded section's OnClose callback, so the dialog itself has
        // no close control of its own; Close is bound to this dialog instance.
        builder.AddComponentParameter(8, "OnClose", EventCallback.Factory.Create(this, Close));
        builder.CloseComponent();
        builder.CloseElement();
    }
}
