/*
 * Asks a question, offering optional fixed options or free text, and returns the answer string.
 */
namespace Zalralix.Services.Ai.Chat;

public interface IAiConversation
{
    Task<string> Ask(string question, IReadOnlyList<string>? options, bool allowFreeText, CancellationToken cancellationToken);
}
