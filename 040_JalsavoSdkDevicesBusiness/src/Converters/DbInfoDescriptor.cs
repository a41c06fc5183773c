namespace Jalsavo.Sdk.Devices.Business.Converters;

/// <summary>
/// A default instance has null strings, IsMetaData false and null containers. MimeType is given
/// to binary values; without it they are stored as application/octet-stream.
/// </summary>
public readonly record struct DbInfoDescriptor(
        string? DbLocationId,
        string? DbLocationName,
        bool IsMetaData,
        string[]? HierarchicalContainers,
        string? MimeType = null);
