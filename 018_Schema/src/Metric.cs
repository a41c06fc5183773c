/*
 * Describes one metric definition and the two enums that classify its data type and display mode.
 * Only the id, category, names and data type are required. Every other parameter defaults to null,
 * which the shared serializer options leave out of the JSON when writing. The enum types are
 * marked with a converter, and each member carries an EnumMember string.
 */
using System.Text.Json.Serialization;
using System.Runtime.Serialization;

namespace Schema;

/// <summary>
/// Names and LongNames are string-to-string maps whose keys the shown code does not constrain.
/// </summary>
public record Metric(
    string MetricId,
    string Category,
    Dictionary<string, string> Names,
    DataTypes DataType,
    string? Parent = null,
    string? Unit = null,
    int? DecimalPlaces = null,
    string? Range = null,
    string? Format = null,
    int? ArrayLocation = null,
    string? MimeType = null,
    string[]? StandardCompliance = null,
    string? CalculationMethod = null,
    string? Notes = null,
    DisplayMode? DisplayMode = null,
    Dictionary<string, string>? LongNames = null,
    bool? IsArray = null,
    string? VisualRepresentation = null,
    string? Quantity = null);


/// <summary>
/// Each scalar type except datetime has a matching "-array" variant, such as decimal and
/// decimal-array.
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter))]
public enum DataTypes {
    [EnumMember(Value = "decimal")]
    Decimal,
    [EnumMember(Value = "string")]
    String,
    [EnumMember(Value = "integer")]
    Integer,
    [EnumMember(Value = "boolean")]
    Boolean,
    [EnumMember(Value = "binary")]
    Binary,
    [EnumMember(Value = "byte")]
    Byte,
    [EnumMember(Value = "point")]
    Point,
    [EnumMember(Value = "decimal-array")]
    DecimalArray,
    [EnumMember(Value = "string-array")]
    StringArray,
    [EnumMember(Value = "integer-array")]
    IntegerArray,
    [EnumMember(Value = "boolean-array")]
    BooleanArray,
    [EnumMember(Value = "binary-array")]
    BinaryArray,
    [EnumMember(Value = "byte-array")]
    ByteArray,
    [EnumMember(Value = "point-array")]
    PointArray,
    [EnumMember(Value = "datetime")]
    DateTime
}

/// <summary>
/// The calculated-visible and calculated-hidden modes pair visibility with a calculated origin.
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter))]
public enum DisplayMode {
    [EnumMember(Value = "visible")]
    Visible,
    [EnumMember(Value = "hidden")]
    Hidden,
    [EnumMember(Value = "technical")]
    Technical,
    [EnumMember(Value = "calculated-visible")]
    CalculatedVisible,
    [EnumMember(Value = "calculated-hidden")]
    CalculatedHidden,
    [EnumMember(Value = "developer")]
    Developer
}
