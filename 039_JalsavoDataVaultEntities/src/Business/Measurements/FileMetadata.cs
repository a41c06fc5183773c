namespace Jalsavo.DataVault.Entities.Business.Measurements;

public record FileMetadata
{
    /// <summary>
    /// The name of the creator of the file.
    /// </summary>
    public string? Author { get; init; }

    /// <summary>
    /// The creation time of the file.
    /// </summary>
    public DateTimeOffset? Created { get; init; }

    /// <summary>
    /// Optional, and null when no image details are set for the file.
    /// </summary>
    public ImageMetadata? Image { get; init; }
}
