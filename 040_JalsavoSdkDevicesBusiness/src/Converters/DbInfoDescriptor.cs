namespace Jalsavo.Sdk.Devices.Business.Converters;

/// <summary>
/// A default instance has null strings, IsMetaData false and null containers.
/// </summary>
public readonly record struct DbInfoDescriptor(
        string? DbLocationId,
        string? DbLocationName,
        bool IsMetaData,
        string[]? HierarchicalContainers);
