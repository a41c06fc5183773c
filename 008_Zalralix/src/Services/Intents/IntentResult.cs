using System.Text.Json;

namespace Zalralix.Services.Intents;

/// <summary>How an intent ended, with what it produced or what kept it from completing</summary>
public sealed record IntentResult(
    string Id,
    string Name,
    IntentOutcome Outcome,
    string? Reason = null,
    IReadOnlyList<Prerequisite>? Unmet = null,
    Exception? Error = null,
    IReadOnlyDictionary<string, object>? Output = null)
{
    /// <summary>
    /// Only Completed counts as success; Cancelled, Failed and any blocked outcome are all false.
    /// </summary>
    public bool Succeeded => Outcome == IntentOutcome.Completed;

    /// <summary>A one line account of the result, naming any intents that would remove what blocked it</summary>
    public string Summary()
    {
        var text = Outcome switch
        {
            IntentOutcome.Completed => Output is { Count: > 0 }
                ? Name + ": done. " + JsonSerializer.Serialize(Output)
                : Name + ": done.",
            IntentOutcome.Cancelled => Name + ": cancelled.",
            IntentOutcome.Failed => Name + ": failed: " + Reason,
            _ => Name + ": blocked: " + Reason
        };

        // Prerequisites without an IIntent remedy are dropped, so a blocked result with no fixable
        // prerequisite gets no suggestion sentence.
        var remedies = (Unmet ?? Array.Empty<Prerequisite>())
            .Select(prerequisite => prerequisite.Remedy)
            .OfType<IIntent>()
            .ToList();

        // An empty Unmet list or one with no remedies leaves the outcome text as is.
        return remedies.Count == 0
            ? text
            : text + " It would help to run: " + string.Join(", ", remedies.Select(IntentFormat.Describe)) + ".";
    }
}
