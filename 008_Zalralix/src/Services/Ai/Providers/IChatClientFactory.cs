using Microsoft.Extensions.AI;

namespace Zalralix.Services.Ai.Providers;

/// <summary>
/// A display-safe view of which provider/model the assistant is configured
/// to use. Never exposes the API key itself.
/// </summary>
public sealed record AiProviderStatus(
    AiProvider Provider,
    string DisplayName,
    string Model,
    bool IsConfigured);

/// <summary>
/// Builds a provider-agnostic <see cref="IChatClient"/> from the persisted
/// <see cref="AiSettings"/>, resolving the API key from the Keychain.
/// </summary>
public interface IChatClientFactory
{
    /// <summary>
    /// Resolves the current provider snapshot for UI display.
    /// </summary>
    Task<AiProviderStatus> GetStatus();

    /// <summary>
    /// Creates a chat client for the currently configured provider.
    /// Returns <c>null</c> when the provider is unconfigured (missing API
    /// key or base URL), so callers can surface a "not configured" state.
    /// </summary>
    Task<IChatClient?> Create();
}

public static class ChatClientFactoryExtensions
{
    /// <summary>
    /// For callers that cannot continue without a client; throws with a message suitable for
    /// showing to the user.
    /// </summary>
    public static async Task<IChatClient> RequireClient(this IChatClientFactory factory)
    {
        var client = await factory.Create();
        return client ?? throw new InvalidOperationException(
            "The AI assistant is not configured. Choose a provider and enter its API key in the settings.");
    }
}
