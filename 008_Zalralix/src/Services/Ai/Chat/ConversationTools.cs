/*
 * Gives the model one tool, ask_user. The tool forwards to the conversation, which the session
 * passes as itself. The session shows a question item and returns the user's answer as text.
 */
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.AI;
using Zalralix.Services.Ai.Tools;

namespace Zalralix.Services.Ai.Chat;

/// <summary>
/// Tools that talk to the person chatting, available in every window that
/// hosts an assistant.
/// </summary>
public sealed class ConversationTools(IAiConversation conversation): AiToolset
{
    /// <summary>
    /// Free text is forced on when options is null or empty, so the user can always answer. For
    /// example, options null with allowFreeText false still passes true. Cancelling the turn
    /// cancels the waiting question.
    /// </summary>
    [AiTool("ask_user", "Ask the user", AiToolAccess.Read)]
    [Description("""
        Shows a question in the chat and waits for the user's answer, which is returned as plain text. Use it for decisions, missing information or to confirm an interpretation before acting; do not use it for questions you can answer with other tools.
        """)]
    private Task<string> AskUser(
        [Description("The question to show, in the user's language.")] string question,
        [Description("Short answer options shown as buttons. Omit for a free-text answer.")] string[]? options = null,
        [Description("Whether the user may type their own answer in addition to the options.")] bool allowFreeText = true,
        CancellationToken cancellationToken = default) => conversation.Ask(question, options ?? [], allowFreeText || options is not {Length: > 0}, cancellationToken);
}
