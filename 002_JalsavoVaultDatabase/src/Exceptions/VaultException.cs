/*
 * Base exception for vault errors; the file access, corrupt-file and file-not-found exceptions
 * derive from it.
 */
namespace Jalsavo.Vault.Database.Exceptions;

public class VaultException : Exception
{
    public VaultException()
    {}

    public VaultException(string message) : base(message)
    { }
    
    public VaultException(string message, Exception innerException) : base(message, innerException)
    { }
}
