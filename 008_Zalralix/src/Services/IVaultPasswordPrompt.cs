/*
 * Asks for a vault's password; isRetry marks a repeated request.
 */
namespace Zalralix.Services;

public interface IVaultPasswordPrompt
{
    Task<string> RequestPassword(string vaultName, bool isRetry);
}
