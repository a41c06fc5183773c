using System.Globalization;
using Zalralix.Helpers;
using Zalralix.Mcp.Dtos;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.Categories;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Schema;
using Schema.Extensions;

namespace Zalralix.Mcp.Dtos;

/// <summary>
///     Flat, framework-free DTO mappings from Elements business entities. Everything here is pure
///     so the encoding rules (locale preference, numeric conversion) are unit-testable.
/// </summary>
internal static class McpMapping
{
    private const string PreferredLocale = "en-US";

    public static BundleDto ToDto(this MeasurementBundle bundle)
    {
        // An empty or non-ObjectId identifier gives a null Created time.
        return new(bundle.Identifier ?? string.Empty, bundle.Name, bundle.LastAccessed, bundle.Metrics.Count) { Created = CreatedOn(bundle.Identifier) };
    }

    /// <summary>
    ///     MongoDB ObjectIds embed their creation instant in the first four bytes, so the write
    ///     date needs no extra store field. Returns null for anything that is not an ObjectId
    ///     (merged-away bundles keep the identifier of the bundle they were folded into).
    /// </summary>
    internal static DateTimeOffset? CreatedOn(string? id)
    {
        // Needs exactly 24 hex characters; the first 8 give the seconds, e.g. "65000000..." is
        // 0x65000000 = 1694498816 s. A zero prefix is treated as no timestamp.
        if (id is not { Length: 24 } || !id.All(Uri.IsHexDigit) ||
            !uint.TryParse(id.AsSpan(0, 8), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var seconds) || seconds == 0)
        {
            return null;
        }

        // Whole seconds only, returned as UTC.
        return DateTimeOffset.FromUnixTimeSeconds(seconds);
    }

    public static MeasurementImageDto ToDto(this MeasurementImageSource source)
    {
        return new(source.Id, source.Label, source.IsHeightmap ? "heightmap" : "image",
            source.Unit, source.ImageCount, source.Formats);
    }

    public static MetricDto ToDto(this Metric metric)
    {
        return new(metric.MetricId, ResolveName(metric, metric.MetricId), metric.DataUnit(), metric.DataType.ToString(), metric.Category);
    }

    public static DeviceClassDto ToDto(this ElementsHubDeviceClass deviceClass)
    {
        return new(deviceClass.Identifier, deviceClass.Title, deviceClass.IsMock);
    }

    public static DeviceDto ToDto(this ElementsHubDevice device)
    {
        return new(device.Identifier, device.DeviceClass, device.SerialNumber);
    }

    public static ParameterDefinitionDto ToDto(this ElementsHubParameterDefinition parameter)
    {
        return new(parameter.Key, parameter.Type, parameter.Description);
    }

    public static TriggerDefinitionDto ToDto(this ElementsHubMeasurementTrigger trigger)
    {
        return new(trigger.Identifier, trigger.Title, trigger.Parameters.Select(static parameter => parameter.ToDto()).ToList());
    }

    public static MeasurementProfileDto ToDto(this ElementsHubMeasurementProfile profile, string preferred)
    {
        // Marks the profile whose identifier matches the preferred one, using an ordinal
        // comparison.
        return new(profile.Identifier, profile.Title, profile.Description, profile.MeasurementKey, profile.IsLicensed, profile.Identifier == preferred);
    }

    public static CalibrationDto ToDto(this ElementsHubCalibration calibration)
    {
        return new(calibration.Identifier, calibration.Title, calibration.Description, calibration.Parameters.Select(static p => p.ToDto()).ToList());
    }

    public static CalibrationStatusDto ToDto(this ElementsHubCalibrationStatus status)
    {
        return new(status.CalibrationKey, status.Status, status.LastCalibrationTime);
    }

    /// <summary>
    ///     Maps one measurement. <paramref name="metrics" /> is the bundle's full schema pool, used
    ///     to resolve localized metric names; an absent schema entry only loses its name, never the
    ///     value.
    /// </summary>
    public static MeasurementDto ToDto(this CompactMeasurement measurement, IReadOnlyList<Metric> metrics, string? sourceId = null)
    {
        // Hidden provenance fields and category id fields are left out of the visible values; meta
        // values are not filtered.
        var visible = measurement.Data
            .Where(static value => !ProvenanceFields.IsHiddenField(value.MetricId) && !CategoryFields.IsIdField(value.MetricId))
            .Select(value => value.ToValueDto(metrics))
            .ToList();

        return new(measurement.Identifier ?? string.Empty, measurement.Index, measurement.Name,
            measurement.Meta.Select(value => value.ToValueDto(metrics)).ToList(),
            visible,
            measurement.History.Count > 0 ? measurement.History : null,
            sourceId);
    }

    /// <summary>
    ///     Layers bundle-level metadata (operator, device, software...) underneath a measurement:
    ///     each default fills a field the measurement does not carry itself — a value recorded on
    ///     the measurement always wins, as it did in the recorded software. Called by the handlers,
    ///     which know the bundle; entities and tests stay bundle-agnostic.
    /// </summary>
    public static MeasurementDto WithDefaults(this MeasurementDto measurement, IReadOnlyDictionary<string, string> defaults, IReadOnlyList<Metric> metrics)
    {
        // A default applies when no meta entry has its key (ignoring case) or that entry is null
        // or an empty string.
        var inherited = defaults.Where(pair => measurement.Meta.All(value =>
            !string.Equals(value.MetricId, pair.Key, StringComparison.OrdinalIgnoreCase) ||
            value.Value is null or string { Length: 0 })).ToList();
        // Returns the same instance when nothing is inherited.
        if (inherited.Count == 0)
        {
            return measurement;
        }

        // Empty meta entries for inherited keys are dropped before the defaults are appended, so
        // each key appears once.
        return measurement with
        {
            Meta = measurement.Meta
                .Where(value => inherited.All(pair => !string.Equals(value.MetricId, pair.Key, StringComparison.OrdinalIgnoreCase)))
                .Concat(inherited.Select(pair => new ValueDto(pair.Key, ResolveName(metrics.GetMetric(pair.Key), pair.Key), null, pair.Value, null)))
                .ToList(),
        };
    }

    /// <summary>The complete metric vocabulary one bundle's values may use, measurement and bundle level alike.</summary>
    public static IReadOnlyList<Metric> MetricPool(this MeasurementBundle bundle)
    {
        // Bundle meta comes before measurement metrics, so it is searched first when both hold the
        // same id.
        return [..bundle.Meta, ..bundle.Metrics];
    }

    private static ValueDto ToValueDto(this CompactData data, IReadOnlyList<Metric> metrics)
    {
        var metric = metrics.GetMetric(data.MetricId);
        var (value, note) = Finite(data.Value);
        return new(data.MetricId, ResolveName(metric, data.MetricId), metric?.DataUnit(), value, note);
    }

    /// <summary>
    ///     Metrics like CompensatedGloss legitimately carry NaN and +-Infinity, which are not JSON
    ///     numbers and break a response outright. Report the value as null plus a note rather than
    ///     inventing a sentinel a caller could mistake for a measurement.
    /// </summary>
    internal static (object? Value, string? Note) Finite(object? value)
    {
        switch (value)
        {
            // NaN and infinities cannot be written as JSON numbers, so the value becomes null and
            // the note says which one it was.
            case double number when !double.IsFinite(number):
                return (null, Describe(number));
            case float number when !float.IsFinite(number):
                return (null, Describe(number));
            // Arrays keep their length and positions; only the non-finite elements become null,
            // e.g. [1, NaN, 3] gives [1, null, 3].
            case double[] numbers when numbers.Any(static number => !double.IsFinite(number)):
                return (numbers.Select(static number => double.IsFinite(number) ? (double?)number : null).ToArray(), "some elements");
            case float[] numbers when numbers.Any(static number => !float.IsFinite(number)):
                return (numbers.Select(static number => float.IsFinite(number) ? (float?)number : null).ToArray(), "some elements");
            // Any other double sequence is copied into an array, so a lazy sequence is only
            // enumerated here.
            case IEnumerable<double> numbers when numbers.Any(static number => !double.IsFinite(number)):
                return (numbers.Select(static number => double.IsFinite(number) ? (double?)number : null).ToArray(), "some elements");
            // Non-numeric values and finite numbers pass through unchanged without a note.
            default:
                return (value, null);
        }
    }

    private static string Describe(double number)
    {
        return double.IsNaN(number) ? nameof(Double.NaN) : number > 0 ? "+Infinity" : "-Infinity";
    }

    /// <summary>This host serves one English UI, so the browser layer's locale chain is fixed.</summary>
    private static string ResolveName(Metric? metric, string fallbackId)
    {
        if (metric?.Names is not { } names)
        {
            return fallbackId;
        }

        // Uses the en-US name, then whichever name comes first, then the metric id.
        return names.TryGetValue(PreferredLocale, out var name)
            ? name
            : names.Values.FirstOrDefault() ?? fallbackId;
    }
}
