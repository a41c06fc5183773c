namespace Zalralix.Services;

/// <summary>
/// Represents a parameter definition for a device class
/// </summary>
/// <param name="Key">Parameter key (e.g., "temperature", "humidity")</param>
/// <param name="Type">Parameter value type (e.g., "float", "int", "bool", "string")</param>
/// <param name="Description">Optional human-readable description</param>
public record ElementsHubParameterDefinition(string Key, string Type, string Description);

/// <summary>
/// Represents a parameter set for a device
/// </summary>
/// <param name="Key">Parameter key matching a ParameterDefinition</param>
/// <param name="Value">Parameter value</param>
public record ElementsHubParameter(string Key, object Value);
