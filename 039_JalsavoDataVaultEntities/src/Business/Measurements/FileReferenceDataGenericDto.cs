using Newtonsoft.Json;
using Jalsavo.DataVault.Entities.Base;

namespace Jalsavo.DataVault.Entities.Business.Measurements;

/// <summary>
/// Holds information about a file generated during a measurement.
/// This class acts as a placeholder for large files that should not
/// be saved as part of the measurement, but separately.
/// This happens for all file types except for image files, because they cannot
/// be interpreted by a generic client (a client written on a specific measurement processing module instead has a chance).<br />
/// If there is no ID for a file, then it was a temporary file created by a measurement module, but used as file output only.
/// </summary>
public record FileReferenceDataGenericDto : MeasurementDataGenericDto
{
    /// <summary>
    /// JSON form of FileReferenceData with the same required members. Only the
    /// FileBinaryDataGenericDto subtype adds the Base64 content.
    /// </summary>
    [JsonProperty("fileId")]
    public required string FileIdentifier { get; init; }

    /// <summary>
    /// Here "name" is the file name, not the measurement name that MeasurementMetaGenericDto stores
    /// under the same key.
    /// </summary>
    [JsonProperty("name")]
    public string? Filename { get; init; }

    [JsonProperty("mime")]
    public required string MimeType { get; init; }

    [JsonProperty("hash")]
    public HashDataGenericDto? HashData { get; init; }

    [JsonProperty("meta")]
    public FileMetadataGenericDto? Metadata { get; init; }
}
