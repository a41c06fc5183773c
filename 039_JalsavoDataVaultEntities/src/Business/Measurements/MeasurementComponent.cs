using System.Diagnostics.CodeAnalysis;

namespace Jalsavo.DataVault.Entities.Business.Measurements;

/// <summary>
/// Components holds the same type, so components form a tree. Record equality compares the
/// Components list by reference, so two trees with equal contents in separate lists are not equal.
/// </summary>
public record MeasurementComponent : Base.Identifiable, IMeasurementComponent<MeasurementComponent>
{
    public MeasurementComponent()
    {
        // Every instance starts at Version 2; object initializers run after this constructor.
        Version = 2;
    }

    /// <summary>
    /// Type (MeasurementTypes)
    /// </summary>
    public required MeasurementTypes Type { get; set; }

    /// <summary>
    /// Name (String)
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Timestamp (DateTimeOffset?)
    /// </summary>
    public DateTimeOffset? Timestamp { get; set; }

    /// <summary>
    /// SourceTimestamp (DateTimeOffset?)
    /// </summary>
    public DateTimeOffset? SourceTimestamp { get; set; }

    /// <summary>
    /// Data (IMeasurementData?)
    /// </summary>
    public IMeasurementData? Data { get; set; }

    /// <summary>
    /// Metadata (IMetadata&lt;MeasurementComponent&gt;?)
    /// </summary>
    public IMetadata<MeasurementComponent>? Metadata { get; set; }

    /// <summary>
    /// Source (IMeasurementSource?)
    /// </summary>
    public IMeasurementSource? Source { get; set; }

    /// <summary>
    /// Components List&lt;MeasurementComponent&gt;()
    /// </summary>
    public List<MeasurementComponent>? Components { get; set; }

    /// <summary>
    /// SourceSignature (String)
    /// </summary>
    public string? SourceSignature { get; set; }

    /// <summary>
    /// Signature (String)
    /// </summary>
    public string? Signature { get; set; }
}
