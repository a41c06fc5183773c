/*
 * Shows the recycle bin's deleted tables and measurements and lets the user restore them or delete
 * them for good, either across the whole bin or scoped to one bundle through BundleId. Reload
 * fetches the lists, drops selections that are no longer listed and re-renders. It runs when
 * BundleId changes, from the refresh button, on the service's Changed event and after each action.
 * Actions go through Run, which sets _busy to disable the buttons, reports failures as alerts and
 * then reloads. Every permanent delete asks for confirmation first, and the action bar goes either
 * under the content or into the bottom toolbar.
 */
using CorUI.Controls;
using CorUI.Services.Alert;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Helpers;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.RecycleBin;

namespace Zalralix.Pages;

[Route("/recycle-bin")]
public class RecycleBin : ZalralixWindow, IDisposable
{
    [Inject]
    private IAlertService AlertService { get; set; }

    [Inject]
    private IRecycleBinService Bin { get; set; }

    [Inject]
    private IStringLocalizer<Global> L { get; set; }

    /// <summary>
    /// Null shows the whole bin. A value scopes the page to that bundle's measurements: no tables
    /// are fetched, group headers are hidden, and the main danger button purges only the listed
    /// rows.
    /// </summary>
    [Parameter]
    public string? BundleId { get; set; }

    /// <summary>
    ///   True when the page is embedded inside another view, where the action buttons are shown
    ///   below the page content. False when opened standalone, where the page puts them in the
    ///   bottom toolbar.
    /// </summary>
    [Parameter]
    public bool Embedded { get; set; }

    public override int Width { get; set; } = 760;
    public override int Height { get; set; } = 680;

    /// <summary>
    /// Both lists are replaced as a whole by a successful Reload and are only read elsewhere.
    /// </summary>
    private IReadOnlyList<RecycledTable> _tables = [];
    private IReadOnlyList<RecycledMeasurement> _rows = [];
    /// <summary>
    /// Holds the MeasurementIds of the ticked rows. Ids only enter from rendered rows or from
    /// _rows, and Reload intersects the set with the new rows, so it stays a subset of the current
    /// ids.
    /// </summary>
    private readonly HashSet<string> _ticked = new(StringComparer.Ordinal);
    /// <summary>
    /// True while a Run action is in flight; every action button binds its disabled state to it.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set to false by the first Reload and never set back, so later reloads keep the old lists on
    /// screen instead of the spinner.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// A starting value that differs from null, so the first OnParametersSetAsync always loads,
    /// even when BundleId is null.
    /// </summary>
    private string? _loadedFor = "\0";

    /// <summary>
    /// Each fragment passed to Page keeps fixed sequence numbers per source position, which the
    /// Blazor diff relies on. Actions is a separate fragment and so numbers its own frames from 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Page>(0);
        builder.AddComponentParameter(1, "Title", (string)L["Recycle bin"]);
        builder.AddComponentParameter(2, "HasTransparentBackground", true);

        builder.AddAttribute(3, "ToolbarItems", (RenderFragment)(toolbar =>
        {
            toolbar.OpenComponent<ButtonGroup>(4);
            toolbar.AddAttribute(5, "ChildContent", (RenderFragment)(group =>
            {
                group.OpenElement(6, "button");
                group.AddAttribute(7, "class", "nav icon");
                // Calls Reload directly rather than through Run, so refreshing does not set _busy.
                group.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reload));
                group.AddAttribute(9, "title", L["Refresh"]);
                group.OpenComponent<LucideIcon>(10);
                group.AddComponentParameter(11, "Name", "refresh-cw");
                group.CloseComponent();
                group.CloseElement();
            }));
            toolbar.CloseComponent();
        }));

        builder.AddAttribute(12, "Content", (RenderFragment)(content =>
        {
            content.OpenElement(13, "div");
            content.AddAttribute(14, "class", "recycle-bin");

            content.OpenElement(15, "p");
            content.AddAttribute(16, "class", "intro");
            content.AddContent(17, L["Deleted tables and measurements wait here for {0} days, then they are deleted for good.", Bin.RetentionDays]);
            content.CloseElement();

            // The spinner appears only before the first load completes.
            if (_loading)
            {
                content.OpenElement(18, "div");
                content.AddAttribute(19, "class", "empty-state");
                content.OpenComponent<Spinner>(20);
                content.CloseComponent();
                content.CloseElement();
            }
            else if (_tables.Count == 0 && _rows.Count == 0)
            {
                content.OpenElement(21, "div");
                content.AddAttribute(22, "class", "empty-state");
                content.OpenComponent<LucideIcon>(23);
                content.AddComponentParameter(24, "Name", "trash-2");
                content.CloseComponent();
                content.OpenElement(25, "p");
                content.AddContent(26, L["The recycle bin is empty"]);
                content.CloseElement();
                content.CloseElement();
            }
            else
            {
                if (_tables.Count > 0)
                {
                    content.OpenElement(27, "h3");
                    content.AddContent(28, L["Tables"]);
                    content.CloseElement();

                    content.OpenElement(29, "div");
                    content.AddAttribute(30, "class", "bin-list");

                    foreach (RecycledTable table in _tables)
                    {
                        content.OpenElement(31, "div");
                        content.AddAttribute(32, "class", "bin-item");
                        // Keying by BundleId keeps each rendered row matched to its table when
                        // items are added or removed between reloads.
                        content.SetKey(table.BundleId);

                        content.OpenComponent<LucideIcon>(33);
                        content.AddComponentParameter(34, "Name", "table-2");
                        content.AddComponentParameter(35, "Size", 15);
                        content.CloseComponent();

                        content.OpenElement(36, "div");
                        content.AddAttribute(37, "class", "bin-text");
                        content.OpenElement(38, "span");
                        content.AddAttribute(39, "class", "bin-name");
                        content.AddContent(40, table.Name);
                        content.CloseElement();
                        content.OpenElement(41, "span");
                        content.AddAttribute(42, "class", "bin-detail");
                        content.AddContent(43, TableDetail(table));
                        content.CloseElement();
                        content.CloseElement();

                        content.OpenElement(44, "button");
                        content.AddAttribute(45, "class", "selection-action");
                        content.AddAttribute(46, "disabled", _busy);
                        // The lambda captures the foreach variable, which is fresh on each
                        // iteration, so each button acts on its own table.
                        content.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RestoreTable(table)));
                        content.AddContent(48, L["Restore"]);
                        content.CloseElement();

                        content.OpenElement(49, "button");
                        content.AddAttribute(50, "class", "selection-action danger");
                        content.AddAttribute(51, "disabled", _busy);
                        content.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PurgeTable(table)));
                        content.AddContent(53, L["Delete for good"]);
                        content.CloseElement();

                        content.CloseElement();
                    }

                    content.CloseElement();
                }

                if (_rows.Count > 0)
                {
                    content.OpenElement(54, "div");
                    content.AddAttribute(55, "class", "bin-heading");
                    content.OpenElement(56, "h3");
                    content.AddContent(57, L["Measurements"]);
                    content.CloseElement();
                    content.OpenElement(58, "label");
                    content.AddAttribute(59, "class", "bin-all");
                    content.OpenElement(60, "input");
                    content.AddAttribute(61, "type", "checkbox");
                    // Because _ticked only holds ids of current rows, equal counts mean every row
                    // is ticked, assuming distinct MeasurementIds.
                    content.AddAttribute(62, "checked", _ticked.Count == _rows.Count);
                    content.AddAttribute(63, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleAll));
                    content.CloseElement();
                    content.AddContent(64, L["All"]);
                    content.CloseElement();
                    content.CloseElement();

                    // GroupBy keeps groups in the order their first row appears and keeps row
                    // order within each group.
                    foreach (IGrouping<string, RecycledMeasurement> group in _rows.GroupBy(row => row.BundleId))
                    {
                        RecycledMeasurement first = group.First();

                        content.OpenElement(65, "div");
                        content.AddAttribute(66, "class", "bin-group");
                        content.SetKey(group.Key);

                        // Group headers are shown only in the unscoped view; a scoped view lists a
                        // single bundle.
                        if (BundleId is null)
                        {
                            content.OpenElement(67, "span");
                            content.AddAttribute(68, "class", "bin-group-name");
                            content.AddContent(69, first.BundleName);

                            // Tags a group whose table is itself in the bin.
                            if (_tables.Any(table => table.BundleId == group.Key))
                            {
                                content.OpenElement(70, "span");
                                content.AddAttribute(71, "class", "bin-tag");
                                content.AddContent(72, L["table deleted"]);
                                content.CloseElement();
                            }

                            content.CloseElement();
                        }

                        content.OpenElement(73, "div");
                        content.AddAttribute(74, "class", "bin-list");

                        foreach (RecycledMeasurement row in group)
                        {
                            bool ticked = _ticked.Contains(row.MeasurementId);

                            content.OpenElement(75, "label");
                            // When unticked this yields the class "bin-item " with a trailing
                            // space, which the browser treats the same as "bin-item".
                            content.AddAttribute(76, "class", "bin-item " + (ticked ? "ticked" : null));
                            content.SetKey(row.MeasurementId);

                            content.OpenElement(77, "input");
                            content.AddAttribute(78, "type", "checkbox");
                            content.AddAttribute(79, "checked", ticked);
                            content.AddAttribute(80, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => Toggle(row.MeasurementId)));
                            content.CloseElement();

                            content.OpenElement(81, "div");
                            content.AddAttribute(82, "class", "bin-text");
                            content.OpenElement(83, "span");
                            content.AddAttribute(84, "class", "bin-name");
                            // A row with Index 3 and Name "Run A" shows "#3 Run A". With no Index
                            // there is no prefix, and a null Name falls back to the MeasurementId.
                            content.AddContent(85, row.Index is int index ? $"#{index} " : "");
                            content.AddContent(86, row.Name ?? row.MeasurementId);
                            content.CloseElement();
                            content.OpenElement(87, "span");
                            content.AddAttribute(88, "class", "bin-detail");
                            content.AddContent(89, RowDetail(row));
                            content.CloseElement();
                            content.CloseElement();

                            content.CloseElement();
                        }

                        content.CloseElement();
                        content.CloseElement();
                    }
                }
            }

            // Exactly one placement of Actions is rendered: here when Embedded, otherwise in
            // BottomToolbar below.
            if (Embedded)
            {
                content.OpenElement(90, "div");
                content.AddAttribute(91, "class", "bin-actions");
                content.AddContent(92, Actions);
                content.CloseElement();
            }

            content.CloseElement();
        }));

        builder.AddAttribute(93, "BottomToolbar", (RenderFragment)(bottom =>
        {
            if (!Embedded)
            {
                bottom.AddContent(94, Actions);
            }
        }));

        builder.CloseComponent();
    }

    /// <summary>
    /// Renders nothing while loading or when the bin is empty. The size text and the
    /// empty/purge-all button appear whenever there is content. The selection buttons appear only
    /// when measurements are listed.
    /// </summary>
    private RenderFragment Actions => builder =>
    {
        if (_loading)
        {
            return;
        }

        if (_rows.Count == 0 && _tables.Count == 0)
        {
            return;
        }

        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "bin-size");
        builder.AddContent(2, SizeText);
        builder.CloseElement();

        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "class", "danger");
        builder.AddAttribute(5, "disabled", _busy);
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EmptyOrPurgeAll));
        // Scoped pages purge only this bundle's listed rows, so the label changes to match what
        // EmptyOrPurgeAll does.
        builder.AddContent(7, (string)(BundleId is null ? L["Empty recycle bin"] : L["Delete all for good"]));
        builder.CloseElement();

        if (_rows.Count > 0)
        {
            builder.OpenElement(8, "button");
            // Disabled with nothing ticked, so PurgeTicked never confirms a zero count from this
            // button.
            builder.AddAttribute(9, "disabled", _busy || _ticked.Count == 0);
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PurgeTicked));
            builder.AddContent(11, L["Delete for good"]);
            builder.CloseElement();

            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "class", "primary");
            builder.AddAttribute(14, "disabled", _busy || _ticked.Count == 0);
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RestoreTicked));

            if (_busy)
            {
                builder.OpenComponent<Spinner>(16);
                builder.CloseComponent();
            }

            // The label shows how many measurements a restore would affect once any are ticked.
            builder.AddContent(17, (string)(_ticked.Count == 0 ? L["Restore"] : L.Plural(_ticked.Count, "Restore {0} measurement", "Restore {0} measurements")));
            builder.CloseElement();
        }
    };

    /// <summary>
    /// Sums only the measurement Bytes; table Bytes are not added. Rows of 1000 and 500 bytes pass
    /// 1500 to ByteFormat.Format.
    /// </summary>
    private string SizeText => L["{0} in the recycle bin", ByteFormat.Format(_rows.Sum(row => row.Bytes))];

    protected override void OnInitialized()
    {
        Title = L["Recycle bin"];
        // Unsubscribed in Dispose; without that, the service would keep calling Reload on a
        // discarded page.
        Bin.Changed += OnBinChanged;
    }

    protected override async Task OnParametersSetAsync()
    {
        // Reloads only when BundleId actually changed, so re-renders from the parent with the same
        // value do not refetch.
        if (_loadedFor != BundleId)
        {
            _loadedFor = BundleId;
            await Reload();
        }
    }

    public void Dispose()
    {
        Bin.Changed -= OnBinChanged;
    }

    /// <summary>
    /// InvokeAsync runs Reload on the component's dispatcher, since Changed may be raised from
    /// elsewhere. The returned task is discarded, but Reload catches its own errors.
    /// </summary>
    private void OnBinChanged() => InvokeAsync(Reload);

    /// <summary>
    /// On failure, an alert is shown and the previous lists stay. Either way, finally ends the
    /// loading state and re-renders.
    /// </summary>
    private async Task Reload()
    {
        try
        {
            _tables = BundleId is null ? await Bin.GetTables() : [];
            _rows = await Bin.GetMeasurements(BundleId);
            // Drops ticks for measurements that were restored, purged or expired since the last
            // load.
            _ticked.IntersectWith(_rows.Select(row => row.MeasurementId));
        }
        catch (Exception exception)
        {
            await AlertService.ShowError(L["Recycle bin"], exception.Message);
        }
        finally
        {
            _loading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Remaining time is deletion time plus RetentionDays minus now. With 30 days, an item deleted
    /// 29.5 days ago has 12 hours left, giving 12 hours. One deleted 10 days ago rounds up to 20
    /// days. Past the deadline, left is negative and falls into "within the hour".
    /// </summary>
    private string Expiry(DateTimeOffset deletedAt)
    {
        TimeSpan left = deletedAt.AddDays(Bin.RetentionDays) - DateTimeOffset.UtcNow;

        return left.TotalHours < 1 ? L["deleted for good within the hour"]
            : left.TotalDays < 1 ? L.Plural((int)Math.Ceiling(left.TotalHours), "deleted for good in {0} hour", "deleted for good in {0} hours")
            : L.Plural((int)Math.Ceiling(left.TotalDays), "deleted for good in {0} day", "deleted for good in {0} days");
    }

    private string Deleted(DateTimeOffset deletedAt, string? by)
    {
        // "g" is the culture's short date plus short time, shown in the machine's local zone.
        string when = deletedAt.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);

        return by is null ? L["deleted {0}", when] : L["deleted {0} by {1}", when, by];
    }

    private string TableDetail(RecycledTable table) =>
        $"{L.Plural(table.MeasurementCount, "{0} measurement", "{0} measurements")} · {ByteFormat.Format(table.Bytes)} · {Deleted(table.DeletedAt, table.DeletedBy)} · {Expiry(table.DeletedAt)}";

    private string RowDetail(RecycledMeasurement row) =>
        $"{ByteFormat.Format(row.Bytes)} · {Deleted(row.DeletedAt, row.DeletedBy)} · {Expiry(row.DeletedAt)}";

    /// <summary>
    /// Remove returns false when the id was absent, so one call both unticks and detects the tick
    /// case.
    /// </summary>
    private void Toggle(string id)
    {
        if (!_ticked.Remove(id))
        {
            _ticked.Add(id);
        }
    }

    /// <summary>
    /// When all rows are ticked this clears them; otherwise it ticks every row, including ones
    /// already ticked.
    /// </summary>
    private void ToggleAll()
    {
        if (_ticked.Count == _rows.Count)
        {
            _ticked.Clear();
            return;
        }

        _ticked.UnionWith(_rows.Select(row => row.MeasurementId));
    }

    /// <summary>
    /// Setting _busy and re-rendering before awaiting disables the buttons during the call. Reload
    /// runs in finally even after a failure, so the lists reflect whatever the service did change.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        _busy = true;
        StateHasChanged();

        try
        {
            await action();
        }
        catch (Exception exception)
        {
            await AlertService.ShowError(L["Recycle bin"], exception.Message);
        }
        finally
        {
            _busy = false;
            await Reload();
        }
    }

    private async Task<bool> ConfirmPurge(string text)
    {
        return await AlertService.ShowConfirm(
            L["Delete for good?"],
            text,
            new AlertConfirmOptions { ConfirmButton = L["Delete for good"], CancelButton = L["Cancel"], Style = AlertStyle.Danger });
    }

    /// <summary>
    /// ToList passes a snapshot of the ids before the set is cleared. If Restore throws, the clear
    /// is skipped and the ticks survive, trimmed by Reload.
    /// </summary>
    private Task RestoreTicked() => Run(async () =>
    {
        RecycleRestoreResult result = await Bin.Restore(_ticked.ToList());

        _ticked.Clear();

        await Report(result);
    });

    /// <summary>
    /// The message helper may return null, in which case no alert is shown.
    /// </summary>
    private async Task Report(RecycleRestoreResult result)
    {
        string? message = RecycleRestoreMessages.For(result, L);

        if (message is not null)
        {
            await AlertService.ShowMessage(L["Restore"], message, AlertStyle.Information);
        }
    }

    private async Task PurgeTicked()
    {
        // The count in the prompt is taken when the dialog opens; the ids are read again inside
        // Run, after confirmation.
        if (await ConfirmPurge(L.Plural(_ticked.Count, "{0} measurement is deleted for good. This cannot be undone.", "{0} measurements are deleted for good. This cannot be undone.")))
        {
            await Run(async () =>
            {
                await Bin.Purge(_ticked.ToList());

                _ticked.Clear();
            });
        }
    }

    /// <summary>
    /// Restoring a table asks for no confirmation, unlike the purge paths.
    /// </summary>
    private Task RestoreTable(RecycledTable table) => Run(async () =>
    {
        RecycleRestoreResult result = await Bin.RestoreTable(table.BundleId);

        await Report(result);
    });

    private async Task PurgeTable(RecycledTable table)
    {
        if (await ConfirmPurge(L["The table \"{0}\" and its measurements are deleted for good. This cannot be undone.", table.Name]))
        {
            // Run receives the service task directly, so a failure surfaces through Run's alert
            // and the list still reloads.
            await Run(() => Bin.PurgeTable(table.BundleId));
        }
    }

    /// <summary>
    ///   Empties the whole recycle bin, or — when scoped to one table — purges what that table is
    ///   holding.
    /// </summary>
    private async Task EmptyOrPurgeAll()
    {
        // When scoped, this purges exactly the measurements currently listed, by id, rather than
        // emptying the whole bin.
        if (BundleId is not null)
        {
            if (await ConfirmPurge(L.Plural(_rows.Count, "{0} measurement is deleted for good. This cannot be undone.", "{0} measurements are deleted for good. This cannot be undone.")))
            {
                await Run(() => Bin.Purge(_rows.Select(row => row.MeasurementId).ToList()));
            }

            return;
        }

        if (await ConfirmPurge(L["Everything in the recycle bin is deleted for good. This cannot be undone."]))
        {
            await Run(() => Bin.Empty());
        }
    }
}
