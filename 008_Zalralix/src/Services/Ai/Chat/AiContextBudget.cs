using System.Text.Json;
using Microsoft.Extensions.AI;

namespace Zalralix.Services.Ai.Chat;

// Rough room-keeping for what a conversation carries into the next request. Tool replies
// come back raw — a full measurement run is tens of thousands of characters.
public static class AiContextBudget
{
    public const int MaxHistoryCharacters = 600_000;
    public const int MaxToolResultCharacters = 40_000;

    // Said aloud once rather than silently pretending nothing was lost.
    public const string TrimmedNote = "(Earlier parts of this conversation were left out to stay within the model's context limit.)";

    // Cuts off a tool reply that is bigger than the context leaves room for — the model can
    // ask for less. The cut is said aloud, because otherwise a half measurement run reads
    // like a whole one.
    public static object? CapToolResult(object? result)
    {
        var text = result switch
        {
            null => null,
            string s => s,
            JsonElement json => json.GetRawText(),
            _ => JsonSerializer.Serialize(result, AIJsonUtilities.DefaultOptions),
        };

        return text is null || text.Length <= MaxToolResultCharacters
            ? result
            : text[..MaxToolResultCharacters]
                + $"\n… [cut: the result had {text.Length:N0} characters, only the first {MaxToolResultCharacters:N0} are shown. "
                + "Ask for less, e.g. with skip/limit, fields or a filter, or use an aggregate tool such as describe_metrics.]";
    }

    // Turn boundaries are user messages; the oldest turn is taken off wholesale so a tool
    // call is never left behind without its result. Returns how many messages were taken off.
    public static int Trim(List<ChatMessage> history, int maxCharacters = MaxHistoryCharacters)
    {
        // Most saves take this early return, so nothing is changed until the history is actually
        // over the limit.
        var total = history.Sum(Size);
        if (total <= maxCharacters) return 0;

        // Only user messages with text start a turn; a user message carrying only tool results
        // belongs to the turn before it.
        var starts = history
            .Select((message, index) => (message, index))
            .Where(entry => entry.message.Role == ChatRole.User && entry.message.Contents.Any(content => content is TextContent))
            .Select(entry => entry.index)
            .ToList();

        var cut = 0;
        // The first start is skipped so at least one whole leading turn is counted before a cut.
        // If the history begins with non-user messages, those go with the first turn.
        foreach (var next in starts.Skip(1))
        {
            total -= history.Skip(cut).Take(next - cut).Sum(Size);
            cut = next;
            if (total <= maxCharacters) break;
        }

        // A single turn that is over the limit on its own cannot be trimmed, so the history is
        // returned as it is, however large.
        if (cut == 0) return 0;

        history.RemoveRange(0, cut);
        // Reasoning of the kept turns is dropped too, since a model's reasoning can refer back to
        // turns that are now gone.
        for (var i = 0; i < history.Count; i++)
        {
            var message = history[i];
            if (message.Contents.Any(content => content is TextReasoningContent))
                history[i] = new ChatMessage(message.Role, [.. message.Contents.Where(content => content is not TextReasoningContent)])
                {
                    MessageId = message.MessageId,
                    AuthorName = message.AuthorName,
                };
        }
        // A message that held only reasoning is now empty and is removed rather than sent as a
        // blank turn.
        history.RemoveAll(message => message.Contents.Count == 0);

        // After the removals history[0] is the user message that began the kept turn, so the note
        // leads the first remaining turn.
        history[0].Contents.Insert(0, new TextContent(TrimmedNote));
        return cut;
    }

    /// <summary>
    /// A character count, not tokens: rough, but the same for every message, so comparisons against
    /// the limits hold.
    /// </summary>
    public static int Size(ChatMessage message) => message.Contents.Sum(content => content switch
    {
        TextContent text => text.Text.Length,
        TextReasoningContent reasoning => reasoning.Text.Length + (reasoning.ProtectedData?.Length ?? 0),
        FunctionCallContent call => call.Name.Length + (call.Arguments == null ? 0 : JsonSerializer.Serialize(call.Arguments, AIJsonUtilities.DefaultOptions).Length),
        FunctionResultContent result => result.Result switch
        {
            string text => text.Length,
            JsonElement json => json.GetRawText().Length,
            _ => JsonSerializer.Serialize(result.Result, AIJsonUtilities.DefaultOptions).Length,
        },
        _ => 0,
    });
}
