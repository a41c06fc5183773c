namespace Jalsavo.SeltaVex.Licensing;

/// <summary>
/// Provides a method to return all keys used to validate/decrypt licence tokens.
/// </summary>
public interface ILicenceKeyProvider
{
    /// <summary>
    /// Returns all public keys in PEM format used to validate licence tokens.
    /// </summary>
    /// <returns>Returns all public keys.</returns>
    IReadOnlyList<string> GetPublicKeysPem();
}
