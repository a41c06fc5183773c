namespace Jalsavo.DataVault.Entities.Business.CompactMeasurement;

/// <summary>
/// Reference to an externally-stored archival file.
/// </summary>
/// <param name="Id">Stable file identifier.</param>
/// <param name="Name">Human-readable display name.</param>
/// <param name="MimeType">MIME type of the file. Empty when no metadata was available.</param>
/// <param name="Hash">Content hash of the file. Empty when no metadata was available.</param>
public record FileReference(string Id, string Name, string MimeType, string Hash);
