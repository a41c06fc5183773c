using System.Text.Json;

namespace Zalralix.Services;

/// <summary>How one instrument came to be calibrated on the hub.</summary>
/// <param name="IsLoaded">True once a calibration has been imported.</param>
/// <param name="ImportedAt">When the calibration was loaded onto the instrument, in hub time.</param>
/// <param name="DarkValue">The dark value of the calibration, when it has one.</param>
/// <param name="AstmPointCount">How many ASTM D523 correction points the calibration carries, when it has any.</param>
public sealed record ElementsHubDeviceConfiguration(
    bool IsLoaded,
    DateTimeOffset? ImportedAt,
    double? DarkValue,
    int? AstmPointCount
)
{
    /// <summary>
    /// Builds the report shown on a device's card. The site ships its local
    /// configuration as a JSON object, of its own shape; the <c>darkValue</c> and
    /// <c>astmCorrectionPoints</c> properties shape the summary, and the rest is ignored.
    /// </summary>
    public static ElementsHubDeviceConfiguration From(bool isLoaded, DateTimeOffset? importedAt, string? configurationJson)
    {
        double? darkValue = null;
        int? astmPoints = null;
        // Empty or malformed JSON and a non-object root all leave both values null instead of
        // throwing.
        if (!string.IsNullOrWhiteSpace(configurationJson))
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(configurationJson);
                if (document.RootElement.ValueKind == JsonValueKind.Object)
                {
                    foreach (JsonProperty property in document.RootElement.EnumerateObject())
                    {
                        // Names match case-sensitively; a property of the wrong JSON type is
                        // ignored, and when a name repeats, the last matching one wins.
                        if (property.NameEquals("darkValue")
                            && property.Value.ValueKind == JsonValueKind.Number)
                        {
                            // GetDouble can throw for a number outside double's range, and that
                            // exception is not caught here.
                            darkValue = property.Value.GetDouble();
                        }
                        else if (property.NameEquals("astmCorrectionPoints")
                                 && property.Value.ValueKind == JsonValueKind.Array)
                        {
                            // Only the array's length is kept; its entries are never read.
                            astmPoints = property.Value.GetArrayLength();
                        }
                    }
                }
            }
            catch (JsonException)
            {
            }
        }

        return new ElementsHubDeviceConfiguration(isLoaded, importedAt, darkValue, astmPoints);
    }

    /// <summary>True when the text is a JSON object, the shape the hub's configuration has.</summary>
    public static bool IsJsonObject(string text)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(text);
            // A document that parses to an array or scalar is valid JSON but still returns false.
            return document.RootElement.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
