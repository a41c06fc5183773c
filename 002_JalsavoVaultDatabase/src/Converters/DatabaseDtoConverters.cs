/*
 * Extension methods that map persisted file info to its JSON DTO and back. Identifier and MIME
 * type are copied as they are. The hash goes through its own converters only when it is present,
 * so a null hash stays null in both directions.
 */
using Jalsavo.DataVault.Entities.Converters;
using Jalsavo.Vault.Database.Contracts;

namespace Jalsavo.Vault.Database.Converters;

public static class DatabaseDtoConverters
{
    public static PersistedFileInfoGenericDto ToGenericDto(this PersistedFileInfo fileInfo)
    {
        return new PersistedFileInfoGenericDto
        {
            Identifier = fileInfo.Identifier,
            MimeType = fileInfo.MimeType,
            Hash = fileInfo.Hash?.ToGenericDto()
        };
    }
    
    /// <summary>
    /// Despite its name, this overload goes from the DTO back to the entity form.
    /// </summary>
    public static PersistedFileInfo ToGenericDto(this PersistedFileInfoGenericDto dto)
    {
        return new PersistedFileInfo
        {
            Identifier = dto.Identifier,
            MimeType = dto.MimeType,
            Hash = dto.Hash?.ToEntity()
        };
    }
}
