/*
 * Code-behind for a component that lists a tab's image files for one measurement, tracks which
 * overlay layers are switched on with a per-source opacity, and opens a viewer dialog for a chosen
 * image. The overlay list is rebuilt from the measurement when parameters arrive, and the image
 * queries filter the tab's file collections by MIME type.
 */
using CorUI;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Components;

public partial class ImageTabContent
{
    [Parameter, EditorRequired] public ImageTab Tab { get; set; } = default!;
    [Parameter, EditorRequired] public CompactMeasurement Measurement { get; set; } = default!;

    [Inject] private IStringLocalizer<Global> L { get; set; } = default!;

    // Overlay/Fläche: auswählbare Layer + opacity (channel-unabhängig)
    private string? _overlaysForMeasurement;
    private System.Collections.Generic.List<OverlayOption> _overlays = new();
    private readonly System.Collections.Generic.HashSet<string> _active = new();
    private readonly System.Collections.Generic.Dictionary<string, double> _opacity = new();

    protected override void OnParametersSet()
    {
        // Rebuilds only when the measurement identifier changes, so re-renders with the same
        // measurement keep the active layers; _opacity is not cleared and carries over.
        if (_overlaysForMeasurement == Measurement.Identifier) return;
        _overlaysForMeasurement = Measurement.Identifier;
        _overlays = ImageOverlays.For(Measurement, "Img0008");
        _active.Clear();
    }

    /// <summary>
    /// A source with no stored opacity counts as fully opaque, 1.0.
    /// </summary>
    private double OpacityOf(string sourceId) =>
        _opacity.TryGetValue(sourceId, out var o) ? o : 1.0;


    private System.Collections.Generic.List<FileReference> GetAllImageFiles()
    {
        return Tab.FileCollections
            .SelectMany(fc => fc.Files)
            .Where(f => f.MimeType?.StartsWith("image/") == true)
            .ToList();
    }

    /// <summary>
    /// Unlike GetAllImageFiles, pairs each image with its collection's SourceId; files with a null
    /// MimeType are skipped.
    /// </summary>
    private IEnumerable<(FileReference File, string SourceId)> GetImages()
    {
        return Tab.FileCollections
            .SelectMany(fc => fc.Files
                .Where(f => f.MimeType?.StartsWith("image/") == true)
                .Select(f => (File: f, SourceId: fc.SourceId)));
    }

    private static readonly string[] LedLabels =
    [
        "LED 1 (0°)", "LED 2 (60°)", "LED 3 (120°)",
        "LED 4 (180°)", "LED 5 (240°)", "LED 6 (300°)",
        "Spot LED"
    ];

    /// <summary>
    /// Indices past the table get a generic label, e.g. index 7 gives "LED 8".
    /// </summary>
    private static string GetLedLabel(int index) =>
        index < LedLabels.Length ? LedLabels[index] : $"LED {index + 1}";

    private async Task OpenViewer(FileReference file, string sourceId)
    {
        var title = file.Name;
        // A null or empty file name falls back to the localized "Image" title.
        if (string.IsNullOrEmpty(title))
        {
            title = L["Image"];
        }

        await CorDialog.Open<ImageViewerDialog>(dialog =>
        {
            dialog.Title = title;
            dialog.Measurement = Measurement;
            dialog.BaseFile = file;
            dialog.BaseSourceId = sourceId;
        });
    }
}
