/*
 * Exception with only a parameterless constructor, so it carries no message.
 */
namespace Jalsavo.Vault.Database;

public class EntryNotFoundException
    : Exception
{
    public EntryNotFoundException()
    { }
}
