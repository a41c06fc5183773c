/*
 * Converts one measurement's stored marks into editor marks and back, and writes the marks a
 * measurement has for one source into its bundle. For filters the bundle's marks by measurement
 * id, and a mark with no source counts as belonging to every source. Save re-reads the bundle,
 * replaces only the marks that match both the measurement and the source, and writes the whole
 * bundle back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zalralix.ImageLab;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Services.ImageLab;

/// <summary>
/// Loads and saves a measurement's marks. Marks are kept per source; saving the marks of one measurement and
/// source rewrites whatever else is there unchanged.
/// </summary>
public static class ImageLabMarks
{
    public const string Point = "point";
    public const string Line = "line";
    public const string Area = "area";
    public const string Strike = "strike";

    /// <summary>
    /// A null bundle or a null measurement id yields an empty list rather than an error.
    /// </summary>
    public static List<ImageLabMark> For(MeasurementBundle? bundle, string? measurementId, string sourceId) =>
        bundle is null || measurementId is null
            ? []
            : bundle.ImageLabMarks
                .Where(mark => mark.MeasurementId == measurementId && (mark.SourceId is null || mark.SourceId == sourceId))
                .Select(ToStep)
                .ToList();

    public static ImageLabMark ToStep(StoredImageLabMark mark) =>
        new(mark.Id, Kind(mark.Kind), mark.Label, mark.Points.Select(point => new ImageLabMarkPoint(point.X, point.Y)).ToList());

    /// <summary>
    /// Any string outside the three named kinds becomes Point, so an unknown kind such as "arc" is
    /// saved back as "point".
    /// </summary>
    public static ImageLabMarkKind Kind(string kind) => kind switch
    {
        Line => ImageLabMarkKind.Line,
        Area => ImageLabMarkKind.Area,
        Strike => ImageLabMarkKind.StrikeOut,
        _ => ImageLabMarkKind.Point,
    };

    public static string Kind(ImageLabMarkKind kind) => kind switch
    {
        ImageLabMarkKind.Line => Line,
        ImageLabMarkKind.Area => Area,
        ImageLabMarkKind.StrikeOut => Strike,
        _ => Point,
    };

    /// <returns>The updated bundle, or <see langword="null"/> when it no longer exists.</returns>
    public static async Task<MeasurementBundle?> Save(IMeasurementService measurements, string bundleId, string measurementId, string sourceId, IReadOnlyList<StoredImageLabMark> marks)
    {
        var bundle = await measurements.GetMeasurementBundle(bundleId);
        if (bundle is null)
            return null;

        // This measurement's marks that have a null SourceId never equal the non-null sourceId, so
        // they survive every Save and still appear in For next to the new marks.
        var others = bundle.ImageLabMarks
            .Where(mark => mark.MeasurementId != measurementId || mark.SourceId != sourceId);

        // The untouched marks come first and the new marks follow in the order given.
        var updated = bundle with { ImageLabMarks = [.. others, .. marks] };
        await measurements.UpdateMeasurementBundle(updated);
        return updated;
    }
}
