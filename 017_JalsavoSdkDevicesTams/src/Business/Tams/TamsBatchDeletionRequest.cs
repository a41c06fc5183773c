using System.Diagnostics.CodeAnalysis;

namespace Jalsavo.Sdk.Devices.Tams.Business.Tams;

/// <summary>
/// A request to delete one batch.
/// </summary>
public sealed record TamsBatchDeletionRequest
{
    /// <summary>The address of the TAMS instrument.</summary>
    /// <example>192.168.0.33</example>
    public required string Address { get; init; }

    /// <summary>The serial number of the instrument.</summary>
    public required string Serial { get; init; }

    /// <summary>The batch to delete. It must be excluded from gauging at the instrument.</summary>
    /// <example>2</example>
    public required int Batch { get; init; }
}
