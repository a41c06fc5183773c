using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

using Zalralix.Helpers;
using Zalralix.Services.CodeTrust;

namespace Zalralix.Components.CodeTrust;

/// <summary>
/// Notice about code that is new or changed since it was last allowed, or
/// that a program wrote. It lists the waiting code with its files and lets
/// the user allow it.
/// </summary>
public partial class CodeTrustNotice : ComponentBase, IDisposable
{
    /// <summary>
    /// Files shown per review; the rest are only counted in an "and N more" line.
    /// </summary>
    const int MaxFiles = 12;

    [Inject] IStringLocalizer<Global> L { get; set; } = default!;
    [Inject] CodeTrustService Trust { get; set; } = default!;

    /// <summary>Which kind of code this notice is about; null shows all of them.</summary>
    [Parameter] public CodeReviewKind? Kind { get; set; }

    /// <summary>
    /// Whether the user may set the notice aside for now. A dismissable
    /// notice shows only the reviews that were not answered yet.
    /// </summary>
    [Parameter] public bool Dismissable { get; set; }

    /// <summary>Raised after code was allowed in this notice.</summary>
    [Parameter] public EventCallback Allowed { get; set; }

    /// <summary>Extra CSS classes for the notice.</summary>
    [Parameter] public string? Class { get; set; }

    bool _expanded;
    bool _busy;
    string? _error;

    /// <summary>The reviews this notice shows, limited to <see cref="Kind"/> when it is set.</summary>
    IReadOnlyList<CodeReview> Reviews => (Dismissable ? Trust.Unanswered : Trust.Pending)
        .Where(review => Kind is null || review.Kind == Kind)
        .ToList();

    protected override void OnInitialized()
    {
        Trust.Changed += OnChanged;
        Trust.CheckPorters();
    }

    /// <summary>
    /// Unsubscribes so the service no longer keeps this component alive or redraws it after it is
    /// gone.
    /// </summary>
    public void Dispose() => Trust.Changed -= OnChanged;

    /// <summary>
    /// Changed may be raised off the render thread, so the redraw is marshalled through
    /// InvokeAsync.
    /// </summary>
    void OnChanged() => InvokeAsync(StateHasChanged);

    void ToggleExpanded() => _expanded = !_expanded;

    void Dismiss()
    {
        Trust.Dismiss(Reviews);
    }

    Task Allow(CodeReview review) => Run(() => Trust.Approve(review));

    Task AllowAll() => Run(() => Trust.ApproveAll(Reviews));

    async Task Run(Func<Task> action)
    {
        _busy = true;
        // Clears an earlier error first, so a message left from a failed try does not stay after
        // this one succeeds.
        _error = null;

        try
        {
            await action();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
            return;
        }
        finally
        {
            // Clears the busy flag on success and failure alike, so the buttons are enabled again
            // either way.
            _busy = false;
        }

        // Runs only when the action succeeded: a failure returns from the catch, so Allowed is
        // never raised for code that was not allowed.
        await Allowed.InvokeAsync();
    }

    void OpenFolder(CodeReview review)
    {
        try
        {
            // Shell execute lets the system open the path with its default handler instead of
            // running it as a program.
            Process.Start(new ProcessStartInfo(review.Path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
    }

    /// <summary>
    /// Lists added files first, then changed, then removed, so the cut at MaxFiles drops removed
    /// files before the others.
    /// </summary>
    static List<(string File, string Change)> Files(CodeReview review)
    {
        var files = new List<(string File, string Change)>();

        files.AddRange(review.Changes.Added.Select(file => (file, "added")));
        files.AddRange(review.Changes.Changed.Select(file => (file, "changed")));
        files.AddRange(review.Changes.Removed.Select(file => (file, "removed")));

        return files;
    }

    string ChangeLabel(string change) => change switch
    {
        "added" => L["file added"],
        "changed" => L["file changed"],
        _ => L["file removed"],
    };

    string KindLabel(CodeReview review) => review.Kind switch
    {
        CodeReviewKind.StepProject => L["Step project"],
        CodeReviewKind.EmbeddedRecipe => L["Recipe code"],
        _ => L["Porter folder"],
    };

    static string KindIcon(CodeReview review) => review.Kind switch
    {
        CodeReviewKind.StepProject => "folder-code",
        CodeReviewKind.EmbeddedRecipe => "book-open",
        _ => "plug-zap",
    };
}
