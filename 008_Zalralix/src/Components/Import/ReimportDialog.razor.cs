using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Zalralix.Helpers;
using Zalralix.Services;

namespace Zalralix.Components.Import;

/// <summary>
/// Shown by the importer when a re-import would overwrite measurements that are
/// already stored. Lists every conflict as a tickbox so the measurer chooses,
/// per measurement, whether the file's value should overwrite the stored one.
/// Ticked measurements take the file's value; the rest keep what is stored.
/// Cancelling keeps everything stored.
/// </summary>
public partial class ReimportDialog : CorUI.CorDialog, IDisposable
{
    [Parameter] public ReimportContext? Context { get; set; }
    [Parameter] public TaskCompletionSource<ReimportResolution>? Completion { get; set; }

    [Inject] IStringLocalizer<Global> L { get; set; } = default!;

    public override string Title { get; set; } = "Measurements already stored";
    public override int Width { get; set; } = 720;
    public override int Height { get; set; } = 640;

    const int MaxConflictsShown = 200;
    const int MaxChangesShown   = 20;
    const int MaxValueLength    = 80;

    readonly HashSet<string> _takeNew = new(StringComparer.Ordinal);

    /// <summary>
    /// Only the first 200 conflicts get tickboxes, so conflicts past that can be taken only through
    /// take all.
    /// </summary>
    IEnumerable<ReimportConflict> Shown => Context?.Conflicts.Take(MaxConflictsShown) ?? Array.Empty<ReimportConflict>();

    /// <summary>
    /// A 100-character value shows as its first 80 characters plus an ellipsis.
    /// </summary>
    static string Cut(string value) => value.Length <= MaxValueLength
        ? value
        : value[..MaxValueLength] + "…";

    void Toggle(string sourceIdentifier, bool take)
    {
        if (take)
            _takeNew.Add(sourceIdentifier);
        else
            _takeNew.Remove(sourceIdentifier);
    }

    Task KeepAll() => Finish(ReimportResolution.KeepAll);
    Task TakeAll() => Finish(Context is null
        ? ReimportResolution.KeepAll
        : ReimportResolution.TakeAll(Context));
    /// <summary>
    /// Copies the set so later toggles cannot change the resolution handed to the importer.
    /// </summary>
    Task Apply() => Finish(new ReimportResolution(_takeNew.ToHashSet(StringComparer.Ordinal)));

    async Task Finish(ReimportResolution resolution)
    {
        // The result is set before closing, so the Dispose fallback that runs on close finds the
        // task already completed.
        Completion?.TrySetResult(resolution);
        await Close();
    }

    // The dialog chrome's X closes without passing a resolution - that is "keep everything".
    public new void Dispose()
    {
        // TrySetResult does nothing if a button already completed the task, so closing after a
        // choice never overrides it; only an unanswered dialog resolves as keep all.
        Completion?.TrySetResult(ReimportResolution.KeepAll);
    }
}
