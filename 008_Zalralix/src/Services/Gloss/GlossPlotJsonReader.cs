/*
 * Parses a UTF-8 JSON object into a GlossPlot3DData heightmap and reports failure by returning
 * false rather than throwing. A single forward pass with Utf8JsonReader collects columns, rows,
 * the two pixel sizes and the heightData number array, matching property names case-insensitively
 * and skipping any others. The grid size is checked against the value count only after the pass,
 * so heightData may come before or after columns and rows. Missing pixel sizes fall back to the
 * caller's millimetres-per-pixel value.
 */
using System.Text.Json;

namespace Zalralix.Services.Gloss;

public static class GlossPlotJsonReader
{
    public static bool TryRead(ReadOnlySpan<byte> json, double fallbackMillimetersPerPixel, out GlossPlot3DData? data)
    {
        // Every false return leaves data null.
        data = null;
        int? columns = null;
        int? rows = null;
        double? pixelSizeX = null;
        double? pixelSizeY = null;
        float[]? values = null;
        var valueCount = 0;
        try
        {
            // JSON comments in the input are skipped rather than rejected.
            var reader = new Utf8JsonReader(json, new JsonReaderOptions { CommentHandling = JsonCommentHandling.Skip });
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            {
                return false;
            }
            // The loop ends at the first token that is not a property name, normally the closing
            // brace; Skip consumes the nested values of unknown properties so the reader stays at
            // object level.
            while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
            {
                var name = reader.GetString();
                if (!reader.Read())
                {
                    return false;
                }
                // A known name with the wrong token type, such as "columns": "4", falls through to
                // Skip and stays unset.
                if (Is(name, "columns") && reader.TokenType == JsonTokenType.Number)
                {
                    columns = reader.GetInt32();
                }
                else if (Is(name, "rows") && reader.TokenType == JsonTokenType.Number)
                {
                    rows = reader.GetInt32();
                }
                else if (Is(name, "pixelSizeX") && reader.TokenType == JsonTokenType.Number)
                {
                    pixelSizeX = reader.GetDouble();
                }
                else if (Is(name, "pixelSizeY") && reader.TokenType == JsonTokenType.Number)
                {
                    pixelSizeY = reader.GetDouble();
                }
                else if (Is(name, "heightData"))
                {
                    if (reader.TokenType != JsonTokenType.StartArray)
                    {
                        return false;
                    }
                    // With columns 4 and rows 3 already read, 12 floats are preallocated; a
                    // product above Array.MaxLength starts at 0; unknown dimensions start at 1024.
                    var expected = columns is > 0 && rows is > 0
                        ? ((long)columns.Value * rows.Value <= Array.MaxLength ? columns.Value * rows.Value : 0)
                        : 1024;
                    values = new float[expected];
                    while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                    {
                        if (reader.TokenType != JsonTokenType.Number)
                        {
                            return false;
                        }
                        // Capacity doubles, and Math.Max lifts a zero-length start to 1024.
                        if (valueCount == values.Length)
                        {
                            Array.Resize(ref values, Math.Max(1024, values.Length * 2));
                        }
                        values[valueCount++] = reader.GetSingle();
                    }
                }
                else
                {
                    reader.Skip();
                }
            }
        }
        catch (JsonException)
        {
            // Malformed JSON raises JsonException, and a number that does not fit its target type,
            // such as 2.5 for columns, raises FormatException.
            return false;
        }
        catch (FormatException)
        {
            return false;
        }
        // Surplus values are allowed, but too few fail; for a 4 x 3 grid, 15 values pass and 10
        // fail. The long cast keeps the product from overflowing.
        if (columns is not > 0 || rows is not > 0 || values is null || valueCount < (long)columns.Value * rows.Value)
        {
            return false;
        }
        // At this point valueCount >= columns*rows and values.Length >= valueCount, so this only
        // shrinks the buffer, and the product fits in an int.
        if (values.Length != columns.Value * rows.Value)
        {
            Array.Resize(ref values, columns.Value * rows.Value);
        }
        data = new GlossPlot3DData
        {
            Columns = columns.Value,
            Rows = rows.Value,
            HeightData = values,
            PixelSizeX = pixelSizeX ?? fallbackMillimetersPerPixel,
            PixelSizeY = pixelSizeY ?? fallbackMillimetersPerPixel
        };
        return true;
    }

    private static bool Is(string? name, string expected) => string.Equals(name, expected, StringComparison.OrdinalIgnoreCase);
}
