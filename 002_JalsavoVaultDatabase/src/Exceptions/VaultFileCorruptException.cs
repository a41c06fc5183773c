/*
 * Vault exception raised when a stored file's contents do not match their recorded hash; it keeps
 * the file name and both hash strings for callers to inspect.
 */
namespace Jalsavo.Vault.Database.Exceptions;

public class VaultFileCorruptException : VaultException
{
    public string Filename { get; }

    public string ExpectedHash { get; }
    public string ActualHash { get; }

    /// <summary>
    /// All three values are also placed in the message text, so logging only the message still
    /// shows which file failed and which hashes differed.
    /// </summary>
    public VaultFileCorruptException(string filename, string expectedHash, string actualHash) 
        : base($"The stored file {filename} does not match its hash. Expected {expectedHash}, got {actualHash}.")
    {
        Filename = filename;
        ActualHash = actualHash;
        ExpectedHash = expectedHash;
    }
}
