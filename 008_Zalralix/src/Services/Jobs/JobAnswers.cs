using System.Globalization;
using Jalsavo.DataVault.Entities.Business.Jobs;

namespace Zalralix.Services.Jobs;

/// <summary>
/// The answers a job takes measurements with, checked and brought into one form.
/// </summary>
public static class JobAnswers
{
    /// <summary>
    /// Checks an answer against the node it answers, and hands back a form that reads the same
    /// everywhere: a passing check is <c>true</c>, a number is written invariant, a choice is
    /// one of the node's own. <c>error</c> is the message to show the measurer instead of
    /// storing a value the node then rejects somewhere else.
    /// </summary>
    public static string Normalize(JobNode node, string answer, out string error)
    {
        error = null;
        // Null and whitespace both become the empty string, which every check below rejects except
        // the default case.
        var text = answer?.Trim() ?? "";

        switch (node.Check)
        {
            case JobCheckKind.Confirm:
                // A pass/fail node has no failing answer: anything not in the yes list, "no"
                // included, is an error.
                if (YesWords.Contains(text, StringComparer.OrdinalIgnoreCase)) return "true";
                error = $"'{node.Name}' is confirmed with true (or yes).";
                return null;

            case JobCheckKind.YesNo:
                if (YesWords.Contains(text, StringComparer.OrdinalIgnoreCase)) return "yes";
                if (NoWords.Contains(text, StringComparer.OrdinalIgnoreCase)) return "no";
                error = $"'{node.Name}' takes yes or no, not '{text}'.";
                return null;

            case JobCheckKind.Number:
                var number = ParseNumber(text);
                // "R" round-trips the double, so 8,5 and 8.5 are both stored as "8.5" and parse
                // back to the same value.
                if (number is not null) return number.Value.ToString("R", CultureInfo.InvariantCulture);
                error = $"'{node.Name}' takes a number, not '{text}'.";
                return null;

            case JobCheckKind.Choice:
                var names = node.Choices;
                // The stored value is the node's own spelling of the choice, untrimmed, whatever
                // case the measurer typed.
                var match = names.FirstOrDefault(choice => string.Equals(choice.Trim(), text, StringComparison.OrdinalIgnoreCase));
                if (match is not null) return match;
                error = $"'{node.Name}' takes one of: {string.Join(", ", names)}.";
                return null;

            default:
                // Other kinds pass text through unchanged, with empty becoming null and no error.
                return text.Length == 0 ? null : text;
        }
    }

    /// <summary>
    /// Reads a measurement typed as text, with a comma or a point as the decimal separator
    /// ("8,5", "8.5"). <c>null</c> when the text isn't a finite number.
    /// </summary>
    public static double? ParseNumber(string text)
    {
        var body = text?.Trim().Replace(" ", "");
        if (string.IsNullOrEmpty(body)) return null;

        // A lone comma is taken as decimal, so "1,000" reads as 1.0, not a thousand.
        if (body.Contains(',') && !body.Contains('.')) body = body.Replace(',', '.');
        else if (body.Contains(',') && body.Contains('.'))
            body = body.IndexOf(',') < body.IndexOf('.')
                ? body.Replace(",", "")          // 1,000.5 — comma groups, point decimals
                : body.Replace(".", "").Replace(',', '.'); // 1.000,5 — the other way round

        // Overflowing input such as "1e400" is rejected by the finite check rather than stored as
        // infinity.
        return double.TryParse(body, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)
            ? value
            : null;
    }

    private static readonly string[] YesWords = { "yes", "y", "ja", "j", "true", "1", "ok", "x" };
    private static readonly string[] NoWords = { "no", "n", "nein", "false", "0" };
}
