/*
 * Two immutable records attach optional Base64 image data to a job part or to a file id, where the
 * image is required.
 */
namespace Zalralix.Services;

public record JobTemplateFilePart
{
    public required Jalsavo.DataVault.Entities.Business.Jobs.Part Part { get; init; }
    public string? ImageBase64 { get; init; }
    public string? ImageMimeType { get; init; }
}

public record JobTemplateFileImage
{
    public required string FileId { get; init; }
    public required string ImageBase64 { get; init; }
    public string? ImageMimeType { get; init; }
}
