namespace Zalralix.Services.Ai.Chat;

/// <summary>
/// Holds chat sessions by key, creating one on the first lookup.
/// </summary>
public interface IAiChatService
{
    IReadOnlyList<AiChatSession> Sessions { get; }

    /// <summary>Raised when a session is created or removed.</summary>
    event Action? SessionsChanged;

    /// <summary>
    /// Returns the existing session for the key, or creates and registers a new one.
    /// </summary>
    AiChatSession GetOrCreate(string key);
    void Remove(string key);
}
