/*
 * Stores an extension's identifier, optional configuration text and an active flag, off by
 * default.
 */
namespace Jalsavo.DataVault.Entities.Business.CompactMeasurement;

public record StoredExtension
{
    public required string ExtensionId { get; set; }
    public bool IsActive { get; set; } = false;
    public string? Configuration { get; set; }
}
