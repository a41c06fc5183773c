using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using Jalsavo.DataVault.Entities.Base;

namespace Jalsavo.DataVault.Entities.Business.Measurements;

/// <summary>
/// An immutable class that encapsulates all data needed to identify a file.
/// </summary>
public record FileReferenceDataGenericDto : MeasurementDataGenericDto
{
    /// <summary>
    /// The identifier of the file.
    /// </summary>
    [JsonProperty("fileId")]
    public required string FileIdentifier { get; init; }

    /// <summary>
    /// The name of the file.
    /// </summary>
    [JsonProperty("name")]
    public required string Filename { get; init; }

    /// <summary>
    /// The mime type of the file.
    /// </summary>
    [JsonProperty("type")]
    public required string MimeType { get; init; }

    /// <summary>
    /// The hashed data associated with the file.
    /// </summary>
    [JsonProperty("hash")]
    public HashDataGenericDto? HashData { get; init; }
    
    /// <summary>
    /// Image-specific metadata properties.
    /// </summary>
    [JsonProperty("meta")]
    public FileMetadataGenericDto Metadata { get; init; }

    /// <summary>
    /// Creates an empty instance.
    /// </summary>
    public FileReferenceDataGenericDto()
    {
    }

    /// <summary>
    /// Copy constructor.
    /// </summary>
    /// <param name="original">Instance to copy.</param>
    [SetsRequiredMembers]
    protected FileReferenceDataGenericDto(FileReferenceDataGenericDto original) : base(original)
    {
        // SetsRequiredMembers lets callers skip the three required members, and the compiler does
        // not check that this constructor sets them, so these assignments must stay.
        FileIdentifier = original.FileIdentifier;
        Filename = original.Filename;
        MimeType = original.MimeType;
        // Record with-expressions use this constructor instead of a generated one, so any property
        // added to this record must also be copied here or copies will lose it.
        HashData = original.HashData;
        Metadata = original.Metadata;
    }
}
