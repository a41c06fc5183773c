using Jalsavo.Sdk.Devices.Aesthetix.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Jalsavo.Sdk.Devices.Aesthetix.Business.Converters;

// The Defects array is an enumerable of points, but may be serialized as an object
internal class ConstructPointArrayFromDictionaryConverter : JsonConverter
{
    public override object ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        // A JSON null gives a null list.
        if (reader.TokenType == JsonToken.Null)
            return null!;

        // Plain array of points
        if (reader.TokenType == JsonToken.StartArray)
            return serializer.Deserialize<List<AesthetixPointDto>>(reader)!;

        // Object form: build the D and U line points from its coordinates
        var obj = JObject.Load(reader);
        // The object form always produces exactly two points, D first and U second.
        return new List<AesthetixPointDto>
        {
            // D line
            new()
            {
                X = (double)(obj.GetValue("dx") ?? 0),
                Y = (double)(obj.GetValue("dy") ?? 0)
            },
            // U line
            new()
            {
                X = (double)(obj.GetValue("ux") ?? 0),
                Y = (double)(obj.GetValue("uy") ?? 0)
            }
        };
    }

    /// <summary>
    /// Read-only: serialisation falls back to the default writer.
    /// </summary>
    public override bool CanWrite => false;

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        throw new NotSupportedException();
    }

    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(List<AesthetixPointDto>);
    }
}
