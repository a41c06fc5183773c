/*
 * Names the algorithm a stored hash was computed with; SHA-256 is the only member.
 */
namespace Jalsavo.DataVault.Entities.Base;

public enum HashAlgorithms
{
    Sha256 = 0x00
}
