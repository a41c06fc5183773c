using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Jalsavo.ElementsHub.Endpoints.ConnectedDevices.Satellite;

/// <summary>
/// Turns a JsonElement bound to an object-typed value into plain CLR values: strings, whole
/// numbers as long, other numbers as double, booleans, null, lists and dictionaries. Values
/// that are no JsonElement are returned as they are.
/// </summary>
public static class JsonElementToObjectConverter
{
    public static object? Convert(object? value)
    {
        return value is JsonElement element ? Convert(element) : value;
    }

    public static object? Convert(JsonElement element)
    {
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.TryGetInt64(out var whole) ? (object)whole : element.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Array => element.EnumerateArray().Select(item => Convert(item)).ToList(),
            JsonValueKind.Object => element.EnumerateObject().ToDictionary(property => property.Name, property => Convert(property.Value)),
            _ => null,
        };
    }
}
