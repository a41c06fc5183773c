/*
 * File identifier, MIME type and optional content hash kept for a stored file.
 */
using Jalsavo.DataVault.Entities.Base;

namespace Jalsavo.Vault.Database.Contracts;

public record PersistedFileInfo
{
    public required string Identifier { get; init; }

    public required string MimeType { get; init; }

    public HashData? Hash { get; init; }
}
