using System;
using System.Collections.Generic;

namespace Jalsavo.DataVault.Entities.Business.Extensions;

/// <summary>
/// The result of applying an extension to one measurement at one configuration.
/// </summary>
public class ExtensionResult
{
    /// <summary>
    /// The UnitId of the measurement this result applies to.
    /// </summary>
    public string MeasurementId { get; set; } = "";

    /// <summary>
    /// The identifier of the extension that produced this result.
    /// </summary>
    public string ExtensionId { get; set; } = "";

    /// <summary>
    /// Identifies which measurement the result was computed from.
    /// </summary>
    public string? Identifier { get; set; }

    /// <summary>
    /// Where the deciding values came from.
    /// </summary>
    public string SourceKey { get; set; } = "";

    /// <summary>
    /// A hash of the configuration revision the result was computed at.
    /// </summary>
    public string ConfigurationHash { get; set; } = "";

    /// <summary>
    /// The version of the extension algorithm that produced this result.
    /// </summary>
    public int AlgorithmVersion { get; set; }

    /// <summary>
    /// The produced values — numeric or categorical.
    /// </summary>
    public Dictionary<string, object> Values { get; set; } = [];

    /// <summary>
    /// UTC time the result was computed.
    /// </summary>
    public DateTimeOffset ComputedAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// A per-image failure recorded in place of the measurement's values.
    /// </summary>
    public string? Error { get; set; }
}
