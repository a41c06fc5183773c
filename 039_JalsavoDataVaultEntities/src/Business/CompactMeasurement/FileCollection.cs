using System.Collections.Generic;

namespace Jalsavo.DataVault.Entities.Business.CompactMeasurement;

/// <summary>
/// A grouping of file references (<see cref="FileReference"/>) that belong to the same source.
/// </summary>
/// <param name="SourceId">Identifier of the source that owns these files.</param>
/// <param name="Files">File references in insertion order.</param>
public record FileCollection(string SourceId, List<FileReference> Files);
