using System.Text.Json;

using Jalsavo.SeltaVex.Logger;

namespace Jalsavo.SeltaVex.Licensing;

/// <summary>
/// Persists the licence-token list: read as one token per line or a JSON string array,
/// written as a JSON string array.
/// </summary>
public sealed class LicenceTokenStore
{
    /// <summary>
    /// Indented output keeps one token per line inside the JSON array when the file is read by eye.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>Location of the token list file.</summary>
    public string FilePath { get; }

    public LicenceTokenStore(string filePath) => FilePath = filePath;

    /// <summary>
    /// Loads the tokens. A missing or unreadable file yields an empty list instead of an exception.
    /// </summary>
    public IReadOnlyList<string> Load()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return Array.Empty<string>();
            }

            // Any read or parse failure below is logged and reported as an empty list, the same as
            // a missing file.
            return Parse(File.ReadAllText(FilePath));
        }
        catch (Exception exception)
        {
            RLog.Warning(exception, "Could not read licence tokens from {Path}", FilePath);
            return Array.Empty<string>();
        }
    }

    /// <summary>Writes the token list, creating the directory if needed.</summary>
    public void Save(IReadOnlyList<string> tokens)
    {
        try
        {
            string? directory = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                // Only when the path has a directory part; a bare file name writes to the current
                // directory.
                Directory.CreateDirectory(directory);
            }

            // Always written as a JSON array, whichever format was read.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(tokens, JsonOptions));
        }
        catch (Exception exception)
        {
            // Failures are only logged, so the caller cannot tell a save went wrong.
            RLog.Warning(exception, "Could not save licence tokens to {Path}", FilePath);
        }
    }

    /// <summary>
    /// Merges new tokens into the stored set, skipping any already present.
    /// </summary>
    /// <returns>The number of tokens actually added.</returns>
    public int Add(IEnumerable<string> tokens)
    {
        // If the file cannot be read, this starts from empty and a later save replaces the stored
        // list.
        List<string> combined = Load().ToList();
        int before = combined.Count;

        foreach (string token in tokens.Select(t => t.Trim()).Where(t => t.Length > 0))
        {
            // Exact, case-sensitive comparison; this also drops duplicates within the incoming
            // batch.
            if (!combined.Contains(token))
            {
                combined.Add(token);
            }
        }

        // The file is written only when something was added.
        if (combined.Count != before)
        {
            Save(combined);
        }

        return combined.Count - before;
    }

    /// <summary>Parses JSON array or line-separated content into trimmed, non-empty tokens.</summary>
    public static IReadOnlyList<string> Parse(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return Array.Empty<string>();
        }

        string trimmed = content.Trim();

        // Content that starts with '[' but is not a valid string array is read as plain lines
        // instead.
        if (trimmed.StartsWith('['))
        {
            try
            {
                List<string>? parsed = JsonSerializer.Deserialize<List<string>>(trimmed);
                if (parsed is not null)
                {
                    return parsed.Select(t => t.Trim()).Where(t => t.Length > 0).ToArray();
                }
            }
            catch (JsonException)
            {
                // Fall through to line parsing.
            }
        }

        return trimmed
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim())
            .Where(t => t.Length > 0)
            .ToArray();
    }
}
