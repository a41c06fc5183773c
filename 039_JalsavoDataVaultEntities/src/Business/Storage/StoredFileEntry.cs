namespace Jalsavo.DataVault.Entities.Business.Storage
{
    /// <summary>
    /// One file in the file store and its on-disk size. Positional record so it deconstructs
    /// into <c>(id, size)</c>.
    /// </summary>
    public record StoredFileEntry(string Identifier, long SizeBytes);
}
