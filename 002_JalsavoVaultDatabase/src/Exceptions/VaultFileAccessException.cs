/*
 * Vault exception for failed file access; a catch of VaultException also catches it.
 */
namespace Jalsavo.Vault.Database.Exceptions;

public class VaultFileAccessException : VaultException
{
    public VaultFileAccessException()
    { }

    public VaultFileAccessException(string message) : base(message)
    { }
    
    public VaultFileAccessException(string message, Exception innerException) : base(message, innerException)
    { }
}
