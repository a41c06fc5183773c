/*
 * Identifiable vault contract that adds an owner and a name.
 */
using Jalsavo.DataVault.Entities.Base;

namespace Jalsavo.DataVault.Entities.Business.Vaults;

public interface IVault : IIdentifiable
{
    string? Owner { get; set; }
    string? Name { get; set; }

}
