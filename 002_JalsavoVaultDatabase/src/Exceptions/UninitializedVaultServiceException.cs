/*
 * Exception for a vault service that is used before it is ready, with the usual message and
 * inner-exception constructors.
 */
namespace Jalsavo.Vault.Database.Exceptions;

public class UninitializedVaultServiceException : Exception
{
    public UninitializedVaultServiceException()
    {}

    public UninitializedVaultServiceException(string message) : base(message)
    { }
    
    public UninitializedVaultServiceException(string message, Exception innerException) : base(message, innerException)
    { }
}
