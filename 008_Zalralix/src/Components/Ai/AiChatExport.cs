/*
 * Turns a list of chat items into one Markdown string, with a title heading and an export-time
 * line first and then one block per item in list order. Each item type has its own layout, and any
 * type not matched writes nothing. Inside assistant text, measurement markers are swapped for
 * whatever the caller's describeMeasurement returns for the captured id. Tables and charts share
 * AppendCaption, and the current culture drives both the export timestamp and table formatting.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Localization;
using Zalralix.Services.Ai.Chat;

namespace Zalralix.Components.Ai;

/// <summary>
/// Renders a chat to Markdown so it can be copied or saved.
/// Charts keep only their title and caption.
/// </summary>
public static partial class AiChatExport
{
    public static string ToMarkdown(
        string title,
        IReadOnlyList<AiChatItem> items,
        IStringLocalizer localizer,
        Func<string, string> describeMeasurement)
    {
        // The same culture formats the timestamp and is passed to the table's own Markdown
        // rendering, so dates and numbers read consistently.
        var culture = CultureInfo.CurrentCulture;
        var text = new StringBuilder();

        text.AppendLine($"# {title}");
        text.AppendLine();
        // The date uses the "g" pattern (short date plus short time) and is passed as the {0}
        // argument of the localized sentence.
        text.AppendLine($"_{localizer["Exported from Zalralix on {0}", DateTimeOffset.Now.ToString("g", culture)]}_");
        text.AppendLine();

        foreach (var item in items)
        {
            switch (item)
            {
                case UserMessageItem user:
                    text.AppendLine($"## {localizer["Question"]}");
                    text.AppendLine();
                    text.AppendLine(user.Text);
                    break;

                case AssistantMessageItem assistant:
                    text.AppendLine($"## {localizer["Assistant"]}");
                    text.AppendLine();
                    // Each marker such as "[[m:abc]]" is replaced in full by
                    // describeMeasurement("abc"); text without markers passes through unchanged.
                    text.AppendLine(MeasurementReference().Replace(
                        assistant.Text,
                        match => describeMeasurement(match.Groups["id"].Value)));
                    break;

                case TableItem table:
                    text.AppendLine($"**{table.Table.Title}**");
                    text.AppendLine();
                    text.Append(table.Table.ToMarkdown(culture));
                    AppendCaption(text, table.Table.Caption);
                    break;

                case ChartItem chart:
                    text.AppendLine($"**{localizer["Chart"]}: {chart.Chart.Title}**");
                    AppendCaption(text, chart.Chart.Caption);
                    break;

                // A null Answer makes the comparison false, so questions with no answer or an
                // empty answer fall through to default and leave no trace.
                case QuestionItem question when question.Answer?.Length > 0:
                    text.AppendLine($"> {question.Question}");
                    text.AppendLine($"> **{question.Answer}**");
                    break;

                case PermissionRequestItem permission:
                    text.AppendLine($"> {localizer["The assistant wants to: {0}", permission.Request.Tool.Title]} — {permission.Decision}");
                    break;

                case ErrorItem error:
                    text.AppendLine($"> ⚠ {error.Message}");
                    break;

                default:
                    // continue skips the blank separator line below, so skipped items add no empty
                    // gap.
                    continue;
            }

            // The blank line keeps consecutive blocks as separate Markdown paragraphs and quotes.
            text.AppendLine();
        }

        return text.ToString();
    }

    private static void AppendCaption(StringBuilder builder, string? caption)
    {
        // Null, empty and whitespace-only captions are left out entirely, with no stray blank
        // line.
        if (!string.IsNullOrWhiteSpace(caption))
        {
            builder.AppendLine();
            builder.AppendLine($"_{caption}_");
        }
    }

    /// <summary>
    /// Matches "[[m:" then one or more characters that are neither ']' nor whitespace, captured as
    /// "id", then "]]".
    /// </summary>
    [GeneratedRegex(@"\[\[m:(?<id>[^\]\s]+)\]\]", RegexOptions.CultureInvariant)]
    private static partial Regex MeasurementReference();
}
