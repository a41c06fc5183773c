/*
 * Contract for a node in a measurement tree, carrying type, name, timestamps, data, metadata,
 * source and signatures, with optional child components.
 */
using Jalsavo.DataVault.Entities.Base;

namespace Jalsavo.DataVault.Entities.Business.Measurements;

/// <summary>
/// The self-referencing constraint makes Components and Metadata use the implementing type itself.
/// </summary>
public interface IMeasurementComponent<TComponent> : IIdentifiable where TComponent : IMeasurementComponent<TComponent>
{
    MeasurementTypes Type { get; set; }
    string? Name { get; set; }
    DateTimeOffset? Timestamp { get; set; }
    DateTimeOffset? SourceTimestamp { get; set; }
    IMeasurementData? Data { get; set; }
    IMetadata<TComponent>? Metadata { get; set; }
    IMeasurementSource? Source { get; set; }
    List<TComponent>? Components { get; set; }
    string? SourceSignature { get; set; }
    string? Signature { get; set; }
}
