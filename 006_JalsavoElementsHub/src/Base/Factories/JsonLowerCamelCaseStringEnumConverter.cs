using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jalsavo.ElementsHub.Base.Factories;

/// <summary>
/// Writes enum values as lowerCamelCase strings, for example "calibrationValid"; reading accepts
/// the names in any case.
/// </summary>
public class JsonLowerCamelCaseStringEnumConverter() : JsonStringEnumConverter(JsonNamingPolicy.CamelCase);
