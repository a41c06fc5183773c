namespace Zalralix.Helpers;

using System;
using System.Collections.Generic;
using System.Text.Json;

/// <summary>The kernel's error channel carries Python exception records as a serialised JSON list, where its own execute failures are plain text; surface just the messages rather than the whole record.</summary>
public static class KernelErrors
{
    /// <summary>The messages from <paramref name="text" />, in the order given, or null when the text is not such a list.</summary>
    public static string Readable(string text)
    {
        string trimmed = text?.Trim();

        // A cheap check first, so ordinary plain-text failures never reach the parser.
        if (trimmed is null || !trimmed.StartsWith('[') || !trimmed.Contains("error_message", StringComparison.Ordinal))
        {
            return null;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(trimmed);
            List<string> messages = [];

            // EnumerateArray throws InvalidOperationException if the root is not an array, and
            // that is not caught here.
            foreach (JsonElement error in document.RootElement.EnumerateArray())
            {
                if (error.ValueKind != JsonValueKind.Object)
                {
                    // One element that is not an object rejects the whole text, so the caller
                    // shows the raw text rather than a partial list.
                    return null;
                }

                string message = Text(error, "error_message") ?? "";
                string id = Text(error, "id");
                // The code is taken as raw text whatever its JSON kind, so a numeric code reads as
                // written.
                string code = error.TryGetProperty("error_code", out JsonElement found) ? found.ToString() : null;
                string located = string.IsNullOrEmpty(id) ? message : id + ": " + message;

                // For example id "E1", message "bad", code 3 gives "E1: bad (3)".
                messages.Add(string.IsNullOrEmpty(code) ? located : located + " (" + code + ")");
            }

            // An empty list "[]" gives null, like text that is not a list.
            return messages.Count == 0 ? null : string.Join("; ", messages);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string Text(JsonElement element, string name) =>
        element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
