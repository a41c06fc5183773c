/*
 * Builds one stored measurement row for a spectral region of interest from its parent measurement,
 * the region, its statistics and the preview cube. Row gathers number components: the mean and
 * deviation spectra over finite-mean bands, their wavelengths, L*a*b* of the mean under the
 * default conditions when the cube covers the visible range, metrics copied from the parent, and
 * the region's text and geometry. The meta part and the component part share one source id,
 * timestamp and name.
 */
using System.Globalization;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.AppearanceElements.Porters.Devices.Envi;
using Jalsavo.SolneLia.Business.Colour;

namespace Zalralix.Services;

public static class SpectralRoiRows
{
    /// <summary>
    /// A stored RowSourceId wins; otherwise measurement "m7" and region "r2" give "roi:m7:r2".
    /// </summary>
    public static string SourceId(string measurementId, StoredSpectralRoi roi)
        => roi.RowSourceId ?? "roi:" + measurementId + ":" + roi.Id;

    public static string RowName(CompactMeasurement parent, StoredSpectralRoi roi)
        => ImageName(parent) + " (" + (string.IsNullOrWhiteSpace(roi.Name)
            ? roi.Id
            : roi.Name) + ")";

    /// <summary>
    /// A missing Meta_Group entry, or one whose value is not a string, falls back to the parent's
    /// name.
    /// </summary>
    static string ImageName(CompactMeasurement parent)
        => parent.Meta.FirstOrDefault(data => data.MetricId == "Meta_Group")?.Value as string ?? parent.Name;

    /// <summary>
    /// Formatted with the invariant culture; region "A" with shape "Rect" and binning 2 gives "A
    /// (rect, preview binning 2)".
    /// </summary>
    public static string RegionText(StoredSpectralRoi roi, int binning)
        => string.Create(CultureInfo.InvariantCulture,
            $"{(string.IsNullOrWhiteSpace(roi.Name) ? roi.Id : roi.Name)} ({roi.Shape.ToLowerInvariant()}, preview binning {binning})");

    /// <summary>Metric codes copied unchanged from the parent measurement onto a region's row.</summary>
    static readonly string[] Inherited =
    [
        "DT0001", "Str0001", "HSI_SENSOR", "HSI_FIRMWARE", "HSI_MODE", "HSI_INTEGRATION_TIME", "HSI_REFLECTANCE_SOURCE",
        "HSI_SAMPLES", "HSI_LINES", "HSI_BANDS"
    ];

    public static MeasurementComponentMetaTuple Row(CompactMeasurement parent, StoredSpectralRoi roi,
        SpectralRoiStatistics statistics, SpectralPreviewCube cube)
    {
        var id = SourceId(parent.Identifier, roi);
        // The timestamp is set only when the parent's DT0001 value is a DateTime, and it goes onto
        // every component.
        DateTimeOffset? timestamp = parent.Data.FirstOrDefault(data
            => data.MetricId == "DT0001")?.Value is DateTime stamp
                ? new DateTimeOffset(stamp) : null;
        var components = new List<MeasurementComponent>();
        void Add(string metricId, object? value)
        {
            // Null values and empty strings are dropped, so a parent metric that is absent adds no
            // component; an empty list is still added.
            if (value is null or string { Length: 0 })
            {
                return;
            }

            components.Add(new()
            {
                Type = MeasurementTypes.Number, SourceIdentifier = metricId, Name = metricId,
                SourceTimestamp = timestamp, Data = new SingleMeasurementData { Value = value }
            });
        }

        // Bands whose mean is not finite are left out of all three lists, so they stay aligned by
        // index; 0.123456 is stored as 12.3456.
        var sampleBands = Enumerable.Range(0, cube.Bands).Where(band => double.IsFinite(statistics.Mean[band])).ToList();
        Add("SPECTRUM", sampleBands.Select(band => Math.Round(statistics.Mean[band] * 100d, 4)).ToList());
        Add("SPECTRUM_WAVELENGTHS", sampleBands.Select(band => cube.Wavelengths[band]).ToList());
        Add("HSI_SPECTRUM_STD", sampleBands.Select(band => Math.Round(statistics.Deviation[band] * 100d, 4)).ToList());
        // Colour uses ColourConditions.Default rather than the viewer's conditions and needs at
        // least three wavelengths; otherwise no LAB components are written.
        if (cube.Wavelengths.Length >= 3
            && SpectralColorimetry.For(cube.Wavelengths, ColourConditions.Default, SpectralExtrapolation.NearestValue) is { } engine
            && engine.CoversVisible)
        {
            var lab = engine.Lab(statistics.Mean);
            Add("LAB_L", Math.Round(lab.L, 3));
            Add("LAB_A", Math.Round(lab.A, 3));
            Add("LAB_B", Math.Round(lab.B, 3));
            Add("HSI_COLOUR_CONDITIONS", engine.Label + ", " + engine.RangeLabel);
        }

        foreach (var metricId in Inherited)
        {
            Add(metricId, parent.Data.FirstOrDefault(data => data.MetricId == metricId)?.Value);
        }

        var regionName = string.IsNullOrWhiteSpace(roi.Name) ? roi.Id : roi.Name;
        Add("HSI_REGION", RegionText(roi, cube.Binning));
        // Math.Round rounds halves to even, so an X of 2.5 is stored as 2 and 3.5 as 4.
        Add("HSI_REGION_X", (int)Math.Round(roi.X));
        Add("HSI_REGION_Y", (int)Math.Round(roi.Y));
        Add("HSI_REGION_WIDTH", (int)Math.Round(roi.Width));
        Add("HSI_REGION_HEIGHT", (int)Math.Round(roi.Height));
        var name = parent.Name + " (" + regionName + ")";
        return new()
        {
            Meta = new() { SourceIdentifier = id, SourceTimestamp = timestamp, Name = name, GroupIdentifier = parent.Name },
            Component = new() { SourceIdentifier = id, SourceTimestamp = timestamp, Type = MeasurementTypes.Component, Name = name, Components = components }
        };
    }
}
