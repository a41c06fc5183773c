/*
 * The Measurement page's table logic. A nested AI tool window offers tools that read the visible
 * rows and change selection, search and filters through the page's DataTableService. Each write
 * tool runs through OnUiThread and then re-renders the page. AddFiles runs the import dialog and,
 * when tables come back, refreshes the table and its count. OnInitializedAsync hooks up drop,
 * table, preference and service events, loads the bundle named by the route (or closes the window
 * if it is missing), then fills the recent-bundles list and offers bundle defaults.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Zalralix.Components.Open;
using Zalralix.Services;
using Zalralix.Services.Ai.Tools;
using Zalralix.Services.Ai.Windows;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.Pages
{
    public partial class Measurement
    {
        /// <summary>
        /// The measurement table: reads back exactly what the user sees, and drives search, filters and selection.
        /// </summary>
        public sealed partial class AiWindowTools : AiWindow
        {
            [AiTool("get_visible_measurements", "Read the visible page", AiToolAccess.Read)]
            [Description("Reads exactly the rows the user currently sees on the visible table page, honouring the active search, filters and sort order. For whole-table questions use get_table_summary or get_measurements instead. Result: { bundleId, total, skip, columns (headers as 'Name [unit]'), rows }. Each row is { id, index (1-based position in the bundle), name, values }, where values[i] belongs to columns[i] and null means no value.")]
            private async Task<MeasurementTable> GetVisibleMeasurements()
            {
                var table = page.DataTableService;
                var bundle = table.Bundle;

                // With no loaded bundle that has an identifier, an empty table is returned under
                // the route's BundleId (or "" when that is null), with zero total and skip.
                if (bundle?.Identifier == null)
                    return new MeasurementTable(page.BundleId ?? string.Empty, 0, 0, [], []);

                // One metric pool feeds both ColumnHeaders and every ToRow call, which keeps
                // values[i] aligned with columns[i].
                var pool = MeasurementSnapshots.MetricPool(bundle);
                var rows = new List<MeasurementRow>();
                // Rows come in the table's configured sort column and direction, so their order
                // matches what the user sees.
                await foreach (var measurement in table.GetSortedMeasurements(table.Configuration.SortColumnId, table.Configuration.SortAscending))
                {
                    // A missing id, or a null one looked up as "", leaves index at 0 instead of
                    // failing.
                    table.IdIndexMap.TryGetValue(measurement.Identifier ?? string.Empty, out var index);
                    rows.Add(MeasurementSnapshots.ToRow(measurement, pool, index));
                }

                // total is the page's TotalMeasurements rather than rows.Count, and skip is the
                // table's current offset, so a caller can tell which slice it received.
                return new MeasurementTable(bundle.Identifier, page.TotalMeasurements, table.Skip, MeasurementSnapshots.ColumnHeaders(pool), rows);
            }

            [AiTool("clear_selection", "Clear the selection", AiToolAccess.Write)]
            [Description("Deselects all measurements in the table and empties the details panel.")]
            private Task<string> ClearSelection() => OnUiThread(() =>
            {
                page.DataTableService.ClearSelectedMeasurements();
                // The details panel reads SelectedMeasurement, so it is nulled alongside the
                // service's selection.
                page.SelectedMeasurement = null;

                page.StateHasChanged();
                return "Selection cleared.";
            });

            [AiTool("search_table", "Search the table", AiToolAccess.Write)]
            [Description("Filters the visible table rows with a free-text search across all columns, exactly like typing into the search box. Afterwards get_visible_measurements returns the matches.")]
            private Task<string> Search([Description("Text to search for. An empty string clears the search.")] string text) => OnUiThread(async () =>
            {
                await page.EnsureTableShown();

                // The page's search text is set along with the service filter, so the page keeps
                // the same text the tool searched for.
                page._searchText = text;
                // Empty or whitespace-only text becomes null and clears the search. For example, "
                // " yields "Search cleared." and not a search for blanks.
                page.DataTableService.SetSearchText(string.IsNullOrWhiteSpace(text) ? null : text);

                page.StateHasChanged();
                return string.IsNullOrWhiteSpace(text) ? "Search cleared." : $"Searching for \"{text}\".";
            });

            [AiTool("clear_filters", "Clear all filters", AiToolAccess.Write)]
            [Description("Removes the search text, category filters and column filters so every measurement of the bundle is shown again.")]
            private Task<string> ClearFilters() => OnUiThread(async () =>
            {
                await page.ClearAllFilters();

                page.StateHasChanged();
                return "All filters cleared.";
            });
        }

        /// <summary>
        /// Opens the import dialog, preselecting <paramref name="preselected"/>, and, when
        /// something was imported, refreshes this table and re-offers the bundle defaults.
        /// </summary>
        private async Task AddFiles(IReadOnlyList<string>? preselected = null)
        {
            try
            {
                // The bundle name comes from the loaded bundle, and MeasurementService is queried
                // only when no bundle is loaded.
                var request = new OpenDialogRequest { TargetBundleId = BundleId, TargetBundleName = DataTableService.Bundle?.Name ?? await MeasurementService.GetNameOfBundle(BundleId) };

                // A null argument leaves the request's own Preselected value untouched.
                if (preselected != null)
                    request.Preselected = preselected;

                var result = await OpenDialog.Show(request);

                // When the dialog returns no tables, the table, the count and the defaults offer
                // are all left as they were.
                if (result.Tables.Count > 0)
                {
                    // Without a table component reference the refresh is skipped, but the count
                    // and the defaults offer still run.
                    if (_dataTableRef != null)
                        await _dataTableRef.RefreshAfterExternalImport();

                    TotalMeasurements = await DataTableService.GetCount();
                    await MaybeOfferBundleDefaults();
                }
            }
            catch (Exception ex)
            {
                // Failures from the name lookup, the dialog or the refresh are shown as an error
                // alert rather than passed on to the caller or the drop handler.
                await AlertService.ShowError(L["Error"], ex.Message);
            }
        }

        protected override async Task OnInitializedAsync()
        {
            // Dropped paths are dispatched through InvokeAsync and become the dialog's
            // preselection.
            DropRouter.FilesDropped = paths => InvokeAsync(() => AddFiles(paths));
            RegisterNavigation();

            DataTableService.SelectedMeasurements.CollectionChanged += OnSelectedMeasurementsChanged;
            DataTableService.OnFiltersChanged += OnFiltersChanged;
            DataTableService.OnReferencesChanged += OnReferencesChanged;
            DataTableService.OnHiddenColumnsChanged += OnHiddenColumnsChanged;

            await UiPreferences.Initialize();
            UiPreferences.Changed += OnUiPreferencesChanged;

            BuildHotKeys();
            await RestorePageSize();

            if (BundleId != null)
            {
                await DataTableService.SetBundle(BundleId);

                // A null Bundle after SetBundle means the id was not found in the open database.
                if (DataTableService.Bundle == null)
                {
                    // The route points at a bundle this database doesn't hold: close its window instead
                    // of rendering an empty table.
                    RLog.Warning("Table {BundleId} is not in the open database; its window closes", BundleId);
                    _bundleMissing = true;
                    StateHasChanged();
                    await WindowContext.CloseAsync();
                    // Returning here skips the title, counts, AI registration, recent bundles, hub
                    // subscriptions and the BundleMeasurementsChanged handler.
                    return;
                }

                Title = ComposeWindowTitle(await MeasurementService.GetNameOfBundle(BundleId));
                await WindowContext.SetTitle(Title);

                var bridgeConfig = ZalralixBridgeService?.GetConfigFor(BundleId);
                // Without a bridge service, or a config for this bundle, both buttons default to
                // shown.
                ShowStartMenuButton = bridgeConfig?.ShowHomeButton ?? true;
                ShowAiChatButton = bridgeConfig?.ShowAiChat ?? true;

                TotalMeasurements = await DataTableService.GetCount();
                Name = DataTableService.Bundle?.Name ?? "";

                // Registration comes after the bundle is loaded and counted, so the AI tools start
                // against a populated table.
                RegisterAiWindow();
            }
            // This step runs whether or not the route gave a BundleId.
            RecentlyUsedMeasurementBundles = new List<MeasurementBundle>();

            foreach (var bundle in await MeasurementService.GetMeasurementBundles())
            {
                RecentlyUsedMeasurementBundles.Add(bundle);

                // The check comes after Add, so up to six bundles are kept: the sixth makes Count
                // 6, and 6 > 5 breaks the loop.
                if (RecentlyUsedMeasurementBundles.Count > 5)
                    break;
            }

            SubscribeToHubEvents();

            LoadHubProfiles();

            MeasurementService.BundleMeasurementsChanged += OnBundleMeasurementsChanged;

            await InvokeAsync(StateHasChanged);
            // The page renders first, then the defaults offer runs after that render.
            await MaybeOfferBundleDefaults();
        }

        /// <summary>
        /// Wraps one tuple as a single-element async sequence. The awaited completed task runs
        /// after the yield and adds no delay.
        /// </summary>
        private static async IAsyncEnumerable<MeasurementComponentMetaTuple> ToAsyncEnumerable(MeasurementComponentMetaTuple tuple)
        {
            yield return tuple;
            await Task.CompletedTask;
        }
    }
}
