namespace Zalralix.Services.Ai.Chat;

/// <summary>Where assistant conversations are kept.</summary>
public interface IAiConversationStore
{
    event Action? Changed;

    Task<IReadOnlyList<AiConversationSummary>> List();

    Task<AiConversation?> Load(string id);

    Task Save(AiConversation conversation);

    Task Delete(string id);

    Task DeleteAll();
}
