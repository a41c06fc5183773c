using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.Services.ImageLab;

/// <summary>
/// One measurement's Image Lab working state - the recipe as last edited and what it was built from, so
/// reopening the page does not throw it away.
/// </summary>
public sealed record ImageLabDraft(string RecipeJson, string? LoadedRecipeId, string SourceId, DateTimeOffset SavedAt);

public sealed class ImageLabDraftStore
{
    /// <summary>
    /// Enough to cover every measurement an operator is likely to have open in a session, without the file
    /// growing across years of use.
    /// </summary>
    public const int MaxDrafts = 50;

    public const string WithoutTable = "(no table)";

    private readonly string _path;
    private readonly Lock _lock = new();
    private Dictionary<string, ImageLabDraft>? _drafts;

    public ImageLabDraftStore(string configBasePath) => _path = Path.Combine(configBasePath, "imagelab-drafts.json");

    public ImageLabDraft? Load(string key)
    {
        // Every access to the cached dictionary holds this lock, since it is loaded lazily and
        // mutated in place.
        lock (_lock)
            return Drafts().GetValueOrDefault(key);
    }

    public void Save(string key, ImageLabDraft draft)
    {
        lock (_lock)
        {
            var drafts = Drafts();
            drafts[key] = draft;

            // Bounded, oldest first times out.
            foreach (var stale in drafts.OrderByDescending(entry => entry.Value.SavedAt).Skip(MaxDrafts).Select(entry => entry.Key).ToList())
                drafts.Remove(stale);

            Write(drafts);
        }
    }

    public void Remove(string key)
    {
        lock (_lock)
        {
            if (Drafts().Remove(key))
                Write(Drafts());
        }
    }

    private Dictionary<string, ImageLabDraft> Drafts()
    {
        if (_drafts is not null)
            return _drafts;

        try
        {
            // Read once and cached; an unreadable or unparsable file starts an empty set, which
            // the next Save then writes over.
            _drafts = File.Exists(_path)
                ? JsonSerializer.Deserialize<Dictionary<string, ImageLabDraft>>(File.ReadAllText(_path)) ?? []
                : [];
        }
        catch (Exception ex)
        {
            RLog.Warning("Image Lab drafts could not be read from {Path}: {Message}", _path, ex.Message);
            _drafts = [];
        }

        return _drafts;
    }

    private void Write(Dictionary<string, ImageLabDraft> drafts)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);

            // Writing beside the file and moving over it means a failed write leaves the previous
            // file intact rather than truncated.
            var staging = _path + ".tmp";
            File.WriteAllText(staging, JsonSerializer.Serialize(drafts));
            File.Move(staging, _path, overwrite: true);
        }
        catch (Exception ex)
        {
            // Write failures are only logged; the in-memory drafts stay changed, so the store and
            // file differ until a later write succeeds.
            RLog.Warning("Image Lab drafts could not be written to {Path}: {Message}", _path, ex.Message);
        }
    }
}
