using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Zalralix.Analysis;

/// <summary>
/// Holds the kind strings passed to IExtensionMeasurement.Load, which has no overload for kinds, so
/// a mistyped literal is not caught at compile time.
/// </summary>
public static class DataKinds
{
    /// <summary>
    /// Kind for loading a Heightmap record, as in Load&lt;Heightmap&gt;(DataKinds.Heightmap).
    /// </summary>
    public const string Heightmap = "heightmap";

    /// <summary>Spectrum data, loaded through an extension measurement's
    /// <c>Load&lt;T&gt;(DataKinds.Spectrum)</c>.</summary>
    public const string Spectrum = "spectrum";
}

// ============================================================================
// Inputs
// ============================================================================

/// <summary>
/// Optional named values passed to an extension alongside the measurement.
/// </summary>
public sealed record ExtensionReference(
    string Name,
    IReadOnlyDictionary<string, double> Values);

/// <summary>Everything an extension receives for one invocation.</summary>
public sealed record ExtensionInput(
    ExtensionGroup Group,
    ExtensionConfiguration Configuration,
    IExtensionMeasurement Measurement,
    ExtensionReference? Reference = null);

// ============================================================================
// Outputs & artifacts
// ============================================================================

/// <summary>How an output's value should be rendered.</summary>
public enum ExtensionDataType { Decimal, Text, Boolean, Spectrum }

/// <summary>Reserved keys in an extension's results.</summary>
public static class ExtensionResultKeys
{
    public const string Replaces = "@replaces";
}

// ============================================================================
// Settings
// ============================================================================

/// <summary>What kind of control a calculator setting should render as.</summary>
public enum ExtensionSettingKind { Choice, MultiChoice, Number, Toggle }

// ============================================================================
// Execution triggers
// ============================================================================

/// <summary>When an extension is scheduled to run.</summary>
public enum ExtensionExecution
{
    /// <summary>Runs in the background after a dataset finishes loading.</summary>
    Background,
    /// <summary>Runs while the dataset is being read.</summary>
    OnRead
}

/// <summary>
/// A height map: a grid of heights, with the physical spacing of each pixel on the lateral axes
/// in millimeters.
/// </summary>
public sealed record Heightmap(
    int Columns,
    int Rows,
    float[] Heights,
    double PixelSizeXMm,
    double PixelSizeYMm);

// ============================================================================
// Execution context and dataset facade
// ============================================================================

/// <summary>
/// The dataset as seen by an extension.
/// </summary>
public interface IExtensionMeasurement
{
    /// <summary>Dataset identity.</summary>
    string Id { get; }

    /// <summary>
    /// The value of a metric.
    /// </summary>
    object? GetValue(string metricId);

    /// <summary>
    /// Lets an extension check for data before calling Load, which returns a nullable result that
    /// callers must still handle.
    /// </summary>
    bool HasData(string metricId);

    /// <summary>
    /// Reads data by kind, e.g. <c>Load&lt;Heightmap&gt;(DataKinds.Heightmap)</c>.
    /// </summary>
    Task<T?> Load<T>(string metricId, CancellationToken cancellationToken = default)
        where T : class;
}
