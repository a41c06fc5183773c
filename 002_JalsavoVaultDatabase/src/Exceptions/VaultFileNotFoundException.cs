/*
 * Vault exception that always carries the name of the missing file, whichever constructor is used.
 * The message and inner exception are optional, and Filename can be reassigned after construction.
 */
namespace Jalsavo.Vault.Database.Exceptions;

public class VaultFileNotFoundException : VaultException
{
    public string Filename { get; set; }

    public VaultFileNotFoundException(string filename)
    {
        Filename = filename;
    }
    
    public VaultFileNotFoundException(string filename, string message) : base(message)
    {
        Filename = filename;
    }
    
    public VaultFileNotFoundException(string filename, string message, Exception innerException) : base(message, innerException)
    {
        Filename = filename;
    }
}
