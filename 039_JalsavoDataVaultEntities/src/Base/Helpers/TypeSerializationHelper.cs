using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Jalsavo.DataVault.Entities.Base.Helpers;

/// <summary>
/// Helper class for serializing and deserializing values with their type information
/// </summary>
public static class TypeSerializationHelper
{
    // Dictionary of custom serializers for specific types
    private static readonly Dictionary<string, Func<object, string>> _customSerializers = new();
    /// <summary>
    /// Every registration goes into both a full-name map and a cleaned short-name map, kept in
    /// parallel.
    /// </summary>
    private static readonly Dictionary<string, Func<object, string>> _customSerializersShortNames = new();
    private static readonly Dictionary<string, Func<string, object>> _customDeserializers = new();
    private static readonly Dictionary<string, Func<string, object>> _customDeserializersShortNames = new();

    /// <summary>
    /// Set before the touches, so the body of Initialize runs once per process.
    /// </summary>
    private static bool _initialized;
    private static void Initialize()
    {
        if (_initialized) return;
        _initialized = true;
        // References these generic collection types before the first custom registration is
        // stored.
        new List<double>().Touch();
        new Dictionary<string, object>().Touch();
    }

    /// <summary>
    /// Registers a custom serialization/deserialization function for a specific type
    /// </summary>
    /// <typeparam name="TValue">The value type</typeparam>
    /// <param name="serializeFunction">Function to serialize the value to string</param>
    /// <param name="deserializeFunction">Function to deserialize the value from string</param>
    public static void AddCustomSerialization<TValue>(
        Func<object, string> serializeFunction,
        Func<string, object> deserializeFunction)
    {
        Initialize();
        // FullName is null for some types, such as generic type parameters, so the plain name is
        // the fallback.
        var typeName = typeof(TValue).FullName ?? typeof(TValue).Name;
        var shortTypeName = CleanTypeString(typeName);
        // Dictionary.Add throws on a duplicate key. The maps fill in this order, so a short-name
        // clash throws after the full-name entries are stored.
        _customSerializers.Add(typeName, serializeFunction);
        _customDeserializers.Add(typeName, deserializeFunction);
        _customSerializersShortNames.Add(shortTypeName, serializeFunction);
        _customDeserializersShortNames.Add(shortTypeName, deserializeFunction);
    }

    /// <summary>
    /// Registers a custom serialization/deserialization function for a type by its fully qualified name
    /// </summary>
    /// <param name="typeName">The fully qualified type name</param>
    /// <param name="serializeFunction">Function to serialize the value to string</param>
    /// <param name="deserializeFunction">Function to deserialize the value from string</param>
    public static void AddCustomSerializationByTypeName(
        string typeName,
        Func<object, string> serializeFunction,
        Func<string, object> deserializeFunction)
    {
        Initialize();
        var shortTypeName = CleanTypeString(typeName);
        _customSerializers.Add(typeName, serializeFunction);
        _customDeserializers.Add(typeName, deserializeFunction);
        _customSerializersShortNames.Add(shortTypeName, serializeFunction);
        _customDeserializersShortNames.Add(shortTypeName, deserializeFunction);
    }

    /// <summary>
    /// Checks if a custom serializer exists for a type
    /// </summary>
    public static bool HasCustomSerialization(Type type)
    {
        var typeName = type.FullName ?? type.Name;
        if (_customSerializers.ContainsKey(typeName)) return true;
        // Falls back to the cleaned name, so a type string that names another assembly version
        // still matches.
        var shortTypeName = CleanTypeString(typeName);
        return _customSerializersShortNames.ContainsKey(shortTypeName);
    }

    /// <summary>
    /// Checks if a custom deserializer exists for a type
    /// </summary>
    public static bool HasCustomDeserialization(Type type)
    {
        var typeName = type.FullName ?? type.Name;
        if (_customDeserializers.ContainsKey(typeName)) return true;
        var shortTypeName = CleanTypeString(typeName);
        return _customDeserializersShortNames.ContainsKey(shortTypeName);
    }

    // Clean up type names to match dictionary keys
    private static string CleanTypeString(string input)
    {
        // Removes the assembly, version, culture and key from a generic argument. Example:
        // List`1[[System.Double, System.Private.CoreLib, Version=..., Culture=...,
        // PublicKeyToken=...]] becomes List`1[[System.Double]].
        var pattern = @"(\[[^\[\],]+)(, [^,\[\]]+, Version=[^,\]]+)(, Culture=[^,\]]+)(, PublicKeyToken=[^,\]]+)?\]";
        return Regex.Replace(input, pattern, "$1]");
    }

    /// <summary>
    /// Serializes a value to string format preserving its type information
    /// </summary>
    public static string? SerializeValue(object value, JsonSerializerSettings serializerSettings)
    {
        // A null value returns null and no serializer runs, although the parameter is not declared
        // nullable.
        if (value == null)
            return null;

        // Use type name as key for custom serialization lookup
        var typeName = value.GetType().FullName ?? value.GetType().Name;

        // The lookup uses the runtime type's exact name, so a registration for a base type does
        // not match derived instances.
        if (_customSerializers.TryGetValue(typeName, out var customSerializer))
        {
            return customSerializer(value);
        }

        // Try short type name
        typeName = CleanTypeString(typeName);

        if (_customSerializersShortNames.TryGetValue(typeName, out customSerializer))
        {
            return customSerializer(value);
        }

        // Default serialization
        return JsonConvert.SerializeObject(value, serializerSettings);
    }

    /// <summary>
    /// Deserializes a string value using the appropriate method based on type information
    /// </summary>
    public static object? DeserializeValue(string? serializedValue, string? typeString)
    {
        // Uses the same two-step lookup as serialization: first the type string as given, then its
        // cleaned form.
        if (serializedValue == null)
            return null;

        // Try custom deserializer first
        if (typeString != null && _customDeserializers.TryGetValue(typeString, out var customDeserializer))
        {
            return customDeserializer(serializedValue);
        }

        // Try short type name
        if (typeString != null)
        {
            var shortTypeString = CleanTypeString(typeString);
            if (_customDeserializersShortNames.TryGetValue(shortTypeString, out customDeserializer))
            {
                return customDeserializer(serializedValue);
            }
        }

        // Default deserialization
        var type = string.IsNullOrEmpty(typeString) ? null : Type.GetType(typeString);

        // Handle numeric types specially
        object? result = typeString switch
        {
            "System.Int16" => JsonConvert.DeserializeObject<short>(serializedValue),
            "System.Int32" => JsonConvert.DeserializeObject<int>(serializedValue),
            "System.Int64" => JsonConvert.DeserializeObject<long>(serializedValue),
            _ => null
        };

        // Default deserialization if we didn't handle it above
        if (result == null)
        {
            // Type.GetType returns null for names it cannot resolve, and reading then falls back
            // to untyped JSON. There Newtonsoft yields JToken objects or primitives, such as long
            // for integers; the Int16, Int32 and Int64 cases above keep the exact integer type.
            result = type != null
                ? JsonConvert.DeserializeObject(serializedValue, type)
                : JsonConvert.DeserializeObject(serializedValue);
        }

        return result;
    }
}
