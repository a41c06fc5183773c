/*
 * Turns one parsed Quick Report measurement into a meta tuple: a MeasurementMeta header plus a
 * composite component whose children are single values, curve lists and an optional image. Build
 * gets its source id from SourceId, then collects children through a local Add helper. Each
 * reading is trimmed, dropped if Missing lists it, and otherwise typed by ParseValue.
 * DecodeDataUrl stands apart from Build and turns a Base64 data URL into bytes and a mime type.
 */
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Tuples;

namespace Jalsavo.AppearanceElements.Porters.Devices.QuickReport;

// Builds the MeasurementComponentMetaTuple for one parsed Quick Report measurement.

internal static class QuickReportTuples
{
    /// <summary>
    /// With a timestamp, the id is the serial number plus the UTC time to milliseconds, formatted
    /// with the invariant culture, so the same reading gets the same id on any machine and in any
    /// time zone. Without a timestamp, FallbackId is used instead.
    /// </summary>
    public static string SourceId(QuickReportMeasurement measurement) =>
        measurement.Timestamp is { } ts
            ? $"qr:{measurement.SerialNumber}:{ts.UtcDateTime.ToString("yyyyMMdd'T'HHmmssfff", System.Globalization.CultureInfo.InvariantCulture)}"
            : $"qr:{measurement.FallbackId}";

    public static MeasurementComponentMetaTuple Build(QuickReportMeasurement measurement)
    {
        string sourceId = SourceId(measurement);
        DateTimeOffset? timestamp = measurement.Timestamp;
        var components = new List<MeasurementComponent>();

        Add("Str0001", measurement.SerialNumber);
        Add("QR_DEVICE", measurement.Device);
        // DT0001 holds the local-time view of the timestamp. A null timestamp yields null, which
        // Add skips.
        Add("DT0001", timestamp?.LocalDateTime);

        foreach ((string key, string raw) in measurement.Values)
        {
            // Trimming comes before the Missing lookup, so a padded " --- " still counts as
            // absent.
            string text = raw.Trim();
            if (Missing.Contains(text)) continue;   // no reading for this key
            Add(QuickReportMetricIds.ForKey(key), ParseValue(text));
        }

        // The sensor traces. A key containing "nm" marks a spectrum trace.
        foreach ((string key, List<(double Axis, double Value)> points) in measurement.Curves)
        {
            // Empty traces are skipped, which keeps the sorted[0] lookup below in range.
            if (points.Count == 0) continue;
            // Sorting once and projecting both lists from the same order keeps each value at the
            // same index as its axis point.
            List<(double Axis, double Value)> sorted = points.OrderBy(point => point.Axis).ToList();

            // Test the key, with a first-axis-point fallback for traces that have no key.
            bool spectrum = key?.Contains("nm", StringComparison.OrdinalIgnoreCase) == true
                         || (key is null && sorted[0].Axis >= 100.0);

            // When the key is null, the trace is classified by its first sorted axis point. A
            // first point of 400 makes it a spectrum, while a first point of 15 makes it a gonio
            // trace. Two traces of the same kind add components with the same ids.
            Add(spectrum ? "SPECTRUM" : "GONIO", sorted.Select(point => point.Value).ToList());
            Add(spectrum ? "SPECTRUM_WAVELENGTHS" : "GONIO_ANGLES", sorted.Select(point => point.Axis).ToList());
        }

        // Image as a FileBinaryData element with the captured mime type.
        if (measurement.PartImage is { } image)
        {
            // The file name is part.png only for image/png. Every other mime type gets part.jpg.
            components.Add(new MeasurementComponent
            {
                Type = MeasurementTypes.Image,
                SourceIdentifier = "QR_PART_IMAGE",
                Name = "part image",
                SourceTimestamp = timestamp,
                Data = new FileBinaryData
                {
                    FileIdentifier = null,
                    Filename = image.MimeType == "image/png" ? "part.png" : "part.jpg",
                    BinaryData = image.Bytes,
                    MimeType = image.MimeType
                }
            });
        }

        // A blank or whitespace Name or Comment is stored as null rather than as empty text.
        var meta = new MeasurementComponentMetaTuple
        {
            Meta = new MeasurementMeta
            {
                SourceIdentifier = sourceId,
                SourceTimestamp = timestamp,
                Name = string.IsNullOrWhiteSpace(measurement.Name) ? null : measurement.Name!,
                Comments = string.IsNullOrWhiteSpace(measurement.Comment) ? null : measurement.Comment!,
                Project = measurement.Project,
                GroupIdentifier = measurement.GroupIdentifier,
                GroupLabel = measurement.GroupLabel,
                Tags = measurement.Tags,
                ModuleName = measurement.Device,
                ModuleIdentifier = measurement.SerialNumber
            },
            Component = new MeasurementComponent
            {
                Type = MeasurementTypes.Composite,
                SourceIdentifier = sourceId,
                SourceTimestamp = timestamp,
                Components = components
            }
        };
        return meta;

        // Add drops null and empty-string values. This covers a missing SerialNumber or Device,
        // which never pass through the Missing filter. Every child shares the measurement
        // timestamp.
        void Add(string id, object? value)
        {
            if (value is null or "") return;
            components.Add(new MeasurementComponent
            {
                Type = MeasurementTypes.Single,
                SourceIdentifier = id,
                Name = id,
                SourceTimestamp = timestamp,
                Data = new SingleMeasurementData { Value = value }
            });
        }
    }

    // Tokens that stand for an absent reading; without this filter each would be stored as a
    // String value.
    private static readonly HashSet<string> Missing = new()
    {
        "---",
        "",
        "nan",
        "NaN",
        "undefined"
    };

    // A numeric token becomes a Number. Anything else is stored as the String the device reported.
    private static object? ParseValue(string text) =>
        double.TryParse(text, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double number)
        && double.IsFinite(number)
            ? number
            : text switch
            {
                "Measurement.noMetal" => "No Metal",
                "Measurement.overflow" => "Overflow",
                _ => text
            };

    /// <summary>
    /// Decodes a data URL ("&lt;prefix&gt;;base64,&lt;payload&gt;") to its bytes and mime type.
    /// Base64 is accepted only.
    /// </summary>
    public static (byte[] Bytes, string MimeType)? DecodeDataUrl(string? dataUrl)
    {
        // A null or empty input, a missing comma, or a prefix without ";base64" all return null
        // rather than throwing.
        if (string.IsNullOrEmpty(dataUrl)) return null;
        int comma = dataUrl.IndexOf(',');
        if (comma < 0) return null;

        string prefix = dataUrl[..comma];
        if (!prefix.Contains(";base64", StringComparison.OrdinalIgnoreCase)) return null;

        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(dataUrl[(comma + 1)..]);
        }
        catch (FormatException exception)
        {
            // Bad Base64 is logged and turned into null, so the caller gets no image instead of an
            // exception.
            Serilog.Log.Warning(exception, "Quick Report image data URL is not valid Base64.");
            return null;
        }

        // Prefer the payload's own type; fall back to the declared prefix type.
        string mimeType = bytes is [0x89, 0x50, 0x4E, 0x47, ..] ? "image/png"
            : bytes is [0xFF, 0xD8, ..] ? "image/jpeg"
            : prefix.AsSpan(5, comma - 5).ToString().Split(';')[0];
        // For example, "data:image/webp;base64,…" with bytes that are neither PNG nor JPEG yields
        // "image/webp". The span skips the five characters of "data:" and keeps the text up to the
        // first semicolon.
        return (bytes, mimeType);
    }
}
