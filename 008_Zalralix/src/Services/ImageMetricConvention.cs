using System.Collections.Generic;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Services;

/// <summary>
/// The metric an image recipe writes its features as has a 'VisualRepresentation' of
/// 'image:&lt;ImageTabType&gt;'. This reads that marker.
/// </summary>
public static class ImageMetricConvention
{
    public const string Marker = "image";

    /// <summary>Whether the representation carries the marker, and the tab a suffix names.</summary>
    public static bool TryParse(string? visualRepresentation, out ImageTabType tab)
    {
        // A bare 'image' or a tab name that fails to parse still counts as an image metric and
        // falls back to the Images tab.
        tab = ImageTabType.Images;
        // The marker must be followed by a colon or nothing, so 'images' or 'imagery' is refused
        // rather than read as 'image'.
        if (visualRepresentation is null
            || !visualRepresentation.StartsWith(Marker, StringComparison.OrdinalIgnoreCase)
            || (visualRepresentation.Length > Marker.Length && visualRepresentation[Marker.Length] != ':'))
            return false;

        // The first colon is the one just after the marker, because the check above required it
        // there.
        int colon = visualRepresentation.IndexOf(':');
        if (colon >= 0 && Enum.TryParse(visualRepresentation[(colon + 1)..].Trim(), ignoreCase: true, out ImageTabType parsed))
            tab = parsed;

        return true;
    }

    /// <summary>
    /// The metrics a bundle carries as image metrics, and the tab each is shown on —
    /// 'images' where the representation names none.
    /// </summary>
    public static Dictionary<string, ImageTabType> TabsOf(MeasurementBundle? bundle)
    {
        // Ordinal keys, so metric ids differing only in case stay separate entries.
        Dictionary<string, ImageTabType> result = new(StringComparer.Ordinal);
        if (bundle is null)
            return result;

        // A bundle without a metric list yields an empty result instead of throwing.
        foreach (Schema.Metric metric in bundle.Metrics ?? new List<Schema.Metric>())
        {
            // Metrics without an id are skipped; a repeated id keeps the tab of its last
            // occurrence.
            if (metric.MetricId is not null && TryParse(metric.VisualRepresentation, out ImageTabType tab))
                result[metric.MetricId] = tab;
        }
        return result;
    }
}
