using Jalsavo.DataVault.Entities.Base;

namespace Jalsavo.DataVault.Entities.Business.Measurements;

/// <summary>
/// Holds information about a file generated during a measurement.
/// This class acts as a placeholder for large files that should <b>not</b>
/// be saved as part of the measurement, but separately.<br />
/// This happens for all file types except for image files, because they cannot
/// be interpreted by a generic client (a client written on a specific measurement processing module instead has a chance).<br />
/// If there is no ID for a file, then it was a temporary file created by a measurement module, but used as file output only.
/// </summary>
public record FileReferenceData : MeasurementData
{
    /// <summary>
    /// Fixed per type. FileBinaryData does not override these, so both types report the same class
    /// type and version.
    /// </summary>
    public override string ClassType => "FileReference";
    public override int Version => 1;
    /// <summary>
    /// Because of required, callers must set the identifier and the MIME type when creating the
    /// record.
    /// </summary>
    public required string FileIdentifier { get; init; }

    public string? Filename { get; init; }
    public required string MimeType { get; init; }
    public HashData? HashData { get; init; }
    public FileMetadata? Metadata { get; init; }
}
