/*
 * Json.NET converter that reads a JSON object with "x" and "y" keys into a PointInt, using 0 for a
 * missing key. Writing is disabled: CanWrite is false and WriteJson throws.
 */
using Jalsavo.SolneLia.Entities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Jalsavo.Sdk.Devices.Aesthetix.Business.Converters;

// The lib's Point class serializes as an object with "x" and "y" keys
internal class ConstructPointFromDictionaryConverter : JsonConverter
{
    public override object ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        var obj = JObject.Load(reader);
        // For example, {"x": 3} yields PointInt(3, 0).
        return new PointInt((int)(obj.GetValue("x") ?? 0), (int)(obj.GetValue("y") ?? 0));
    }

    public override bool CanWrite => false;

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        throw new NotSupportedException();
    }

    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(PointInt);
    }
}
