/*
 * Turns a Quick Report job file into import results and measurement tuples.
 * ImportMeasurementsFromByteArray first checks the shape with IsQuickReportJob. It then reads each
 * element of "measurements" through Read into a QuickReportMeasurement and hands that to
 * QuickReportTuples.Build. A measurement that throws is logged and reported as a failed result
 * while the others go on, and the results keep the array's order.
 */
using System.Globalization;
using System.Text.Json;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.Sdk.Porter;
using Jalsavo.Sdk.Porter.Business;
using Serilog;

namespace Jalsavo.AppearanceElements.Porters.Devices.QuickReport;

/// <summary>
/// Imports a Quick Report job (.qrj): a JSON object with the job's "project" and a "measurements"
/// array. Each measurement holds name, comment, device, serialNumber, timestamp, groupIdentifier,
/// groupLabel, tags, "values" (key to reading), "curves" ([{ key, points: [[axis, value], ...] }])
/// and "partImage" (a data URL).
/// </summary>
public class QuickReportJobImporter : IImporter
{
    /// <summary>Tells whether the data is a JSON object with a "measurements" array.</summary>
    public static bool IsQuickReportJob(byte[] data)
    {
        // Only a JsonException counts as "not a job". The whole document is parsed just to check
        // its shape, and parsed again by the import.
        try
        {
            using var document = JsonDocument.Parse(data);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("measurements", out var measurements)
                && measurements.ValueKind == JsonValueKind.Array;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public Task<ImportPayload> ImportMeasurementsFromByteArray(byte[] data)
    {
        if (!IsQuickReportJob(data))
        {
            throw new IOException("File is not a Quick Report job.");
        }

        using var document = JsonDocument.Parse(data);
        string? project = Text(document.RootElement, "project");
        var results = new List<ImportResult>();
        var measurements = new List<MeasurementComponentMetaTuple>();
        int index = 0;

        foreach (var element in document.RootElement.GetProperty("measurements").EnumerateArray())
        {
            // The index counts every element, failed ones too, so the fallback id is the element's
            // position. With no project it starts with "|", for example "|0".
            string fallbackId = $"{project}|{index++}";
            try
            {
                var tuple = QuickReportTuples.Build(Read(element, project, fallbackId));
                measurements.Add(tuple);
                // A successful result is identified by the tuple's source identifier, a failed one
                // by the fallback id.
                results.Add(new ImportResult { MeasurementIdentifier = tuple.Meta.SourceIdentifier, Successful = true });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Quick Report job import of a measurement failed.");
                results.Add(new ImportResult
                {
                    MeasurementIdentifier = fallbackId,
                    Successful = false,
                    Exception = ex,
                    ErrorMessage = ex.Message,
                });
            }
        }

        return Task.FromResult(new ImportPayload { Results = results, Measurements = measurements });
    }

    private static QuickReportMeasurement Read(JsonElement element, string? project, string fallbackId)
    {
        // A project set on the measurement wins over the job's project.
        var measurement = new QuickReportMeasurement
        {
            Name = Text(element, "name"),
            Comment = Text(element, "comment"),
            Project = Text(element, "project") ?? project,
            Device = Text(element, "device"),
            SerialNumber = Text(element, "serialNumber"),
            Timestamp = DateTimeOffset.TryParse(Text(element, "timestamp"), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var timestamp) ? timestamp : null,
            GroupIdentifier = Text(element, "groupIdentifier"),
            GroupLabel = Text(element, "groupLabel"),
            FallbackId = fallbackId,
            PartImage = QuickReportTuples.DecodeDataUrl(Text(element, "partImage")),
        };

        if (element.TryGetProperty("tags", out var tags) && tags.ValueKind == JsonValueKind.Array)
        {
            // ToString gives a string's content, and the raw JSON text for any other kind of
            // value.
            measurement.Tags = tags.EnumerateArray().Select(tag => tag.ToString()).ToArray();
        }

        if (element.TryGetProperty("values", out var values) && values.ValueKind == JsonValueKind.Object)
        {
            foreach (var value in values.EnumerateObject())
            {
                measurement.Values.Add((value.Name, value.Value.ToString()));
            }
        }

        if (element.TryGetProperty("curves", out var curves) && curves.ValueKind == JsonValueKind.Array)
        {
            foreach (var curve in curves.EnumerateArray())
            {
                // Every curve needs a "points" array of [number, number] pairs. A missing property
                // or a non-number throws and fails the whole measurement.
                var points = curve.GetProperty("points").EnumerateArray()
                    .Select(point => (point[0].GetDouble(), point[1].GetDouble()))
                    .ToList();
                measurement.Curves.Add((Text(curve, "key"), points));
            }
        }

        return measurement;
    }

    /// <summary>
    /// Gives null for a missing property or JSON null. Numbers and other non-strings come back as
    /// their JSON text.
    /// </summary>
    private static string? Text(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? value.ToString() : null;
}
