/*
 * A vault record with a required owner and an optional name, starting at version one.
 */
using Jalsavo.DataVault.Entities.Base;

namespace Jalsavo.DataVault.Entities.Business.Vaults;

public record Vault : Identifiable, IVault
{
    public Vault()
    {
        Version = 1;
    }

    public required string Owner { get; set; }

    public string? Name { get; set; }
}
