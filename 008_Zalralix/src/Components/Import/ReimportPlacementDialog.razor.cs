using CorUI;
using CorUI.Controls;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Zalralix.Helpers;
using Zalralix.Services;
using System;
using System.Threading.Tasks;

namespace Zalralix.Components.Import;

/// <summary>
/// The file being imported already provides measurements that belong to other tables as rows
/// there. Whether they are put there again is a question, not a default; this dialog asks
/// before anything is inserted.
/// </summary>
public partial class ReimportPlacementDialog : CorDialog, IDisposable
{
    /// <summary>
    /// At most this many tables are listed; with 11 tables, 8 rows show and then "and 3 more
    /// tables".
    /// </summary>
    private const int MaxTablesShown = 8;

    [Inject]
    private IStringLocalizer<Global> L { get; set; } = default!;

    public override string Title { get; set; } = "Measurements in another table";

    public override int Width { get; set; } = 560;

    public override int Height { get; set; } = 480;

    [Parameter]
    public PlacementContext? Context { get; set; }

    /// <summary>Completes with the file's decision; cancelling the dialog completes it with <c>Cancel</c>.</summary>
    [Parameter]
    public TaskCompletionSource<ReimportPlacement>? Completion { get; set; }

    // The hints name the table the measurements would go to.
    private string MoveHint => L["They leave their table and become rows of \"{0}\". Regions and a crop drawn there stay with the old table.", Context?.TargetName ?? ""];
    private string CopyHint => L["They stay where they are; \"{0}\" gets copies. Importing the file into it again updates those copies.", Context?.TargetName ?? ""];

    private async Task Finish(ReimportPlacement placement)
    {
        // The result is set before Close because closing can run Dispose, which would otherwise
        // complete the task with Cancel first. TrySetResult lets only the first result stand.
        Completion?.TrySetResult(placement);
        await Close();
    }

    /// <summary>
    /// A choice already made is kept, since the TrySetResult below does nothing once Finish has
    /// completed the task.
    /// </summary>
    public void Dispose()
    {
        // The dialog can be torn down without a choice (navigating away, changing the tab).
        Completion?.TrySetResult(ReimportPlacement.Cancel);
    }
}
