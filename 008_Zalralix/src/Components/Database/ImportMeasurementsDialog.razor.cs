using CorUI;
using CorUI.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Zalralix.Helpers;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Components.Database;

/// <summary>
/// Dialog for importing measurements into a target database (bundle).
/// It lets the operator pick any other database and the measurements
/// of that database to copy into the target.
/// </summary>
public partial class ImportMeasurementsDialog : CorDialog
{
    /// <summary>
    /// Measurements are loaded from the source database in pages of this size, appended when
    /// the operator asks for more, so databases with thousands of rows stay responsive.
    /// </summary>
    private const int PageSize = 200;

    private const string LastAccessedFormat = "yyyy-MM-dd HH:mm";

    private List<MeasurementBundle> _bundles = new();
    private readonly List<CompactMeasurement> _measurements = new();
    /// <summary>
    /// Selected identifiers survive switching to another database, so an import can combine
    /// measurements from several sources.
    /// </summary>
    private readonly HashSet<string> _selectedIds = new();
    private readonly HashSet<string> _referenceIds = new();

    private string _bundleSearch = string.Empty;
    private string? _selectedBundleId;
    private MeasurementBundle? _selectedBundle;
    private int _totalMeasurements;
    private bool _loadingBundles = true;
    private bool _loadingMeasurements;
    private bool _loadingMore;
    private bool _importing;
    private string? _error;

    [Parameter]
    public string? TargetBundleId { get; set; }

    /// <summary>
    /// Raised with the number of measurements added to the target database.
    /// </summary>
    [Parameter]
    public EventCallback<int> OnImported { get; set; }

    [Inject]
    private IMeasurementService MeasurementService { get; set; } = null!;

    [Inject]
    private IComparisonService ComparisonService { get; set; } = null!;

    /// <summary>Every other database, filtered by the search text.</summary>
    private List<MeasurementBundle> FilteredBundles =>
        _bundles
            .Where(bundle => string.IsNullOrWhiteSpace(_bundleSearch)
                             || bundle.Name.Contains(_bundleSearch.Trim(), StringComparison.CurrentCultureIgnoreCase))
            .ToList();

    /// <summary>True when every shown measurement is selected.</summary>
    private bool AllShownSelected =>
        _measurements.Count > 0
        && _measurements.All(measurement => measurement.Identifier != null
                                            && _selectedIds.Contains(measurement.Identifier));
    
    protected override async Task OnInitializedAsync()
    {
        var bundles = await MeasurementService.GetMeasurementBundles();
        
        // The target database itself isn't a valid source; most recently used first.
        _bundles = bundles
            .Where(bundle => bundle.Identifier != null && bundle.Identifier != TargetBundleId)
            .OrderByDescending(bundle => bundle.LastAccessed)
            .ToList();
        
        _loadingBundles = false;
    }

    /// <summary>
    /// Opens a database and loads the first page of its measurements with the references
    /// already marked.
    /// </summary>
    private async Task SelectBundle(MeasurementBundle bundle)
    {
        // Clicking the open database again does nothing, so its loaded pages and scroll position
        // are kept.
        if (bundle.Identifier == null || bundle.Identifier == _selectedBundleId)
            return;

        _selectedBundleId = bundle.Identifier;
        _selectedBundle = bundle;
        // Clearing before the first await keeps rows and reference marks of the previous database
        // from showing under the new one.
        _measurements.Clear();
        _referenceIds.Clear();
        _loadingMeasurements = true;
        _error = null;
        // Forces the spinner to render now, since the handler only re-renders after it finishes.
        StateHasChanged();

        try
        {
            // One query for the database's size, then the rows in pages appended when the
            // operator asks for more, so a database with thousands of rows materializes a page
            // at a time instead of all at once.
            var count = await MeasurementService.GetMeasurementCount(bundle);
            // The total drives the "show more" button; it stays visible while fewer rows are shown
            // than this count.
            _totalMeasurements = count;

            var references = await ComparisonService.GetReferencesForBundle(bundle.Identifier);
            foreach (var reference in references.Select(reference => reference.MeasurementId))
            {
                // References without a measurement identifier cannot be matched to a row, so they
                // are not marked.
                if (reference != null)
                    _referenceIds.Add(reference);
            }

            await AppendMeasurementPage();
        }
        catch (Exception exc)
        {
            // Any failure leaves whatever rows were already loaded and shows the message instead
            // of closing the pane.
            _error = exc.Message;
        }
        finally
        {
            _loadingMeasurements = false;
        }
    }

    /// <summary>
    /// Loads the next page of the selected database, wired to the list's "show more" button.
    /// </summary>
    private async Task LoadMoreMeasurements()
    {
        _loadingMore = true;
        StateHasChanged();
        
        try
        {
            await AppendMeasurementPage();
        }
        catch (Exception exc)
        {
            _error = exc.Message;
        }
        finally
        {
            _loadingMore = false;
        }
    }

    /// <summary>
    /// Appends one page of the selected database's measurements ordered by index, skipping
    /// any measurement without an identifier.
    /// </summary>
    private async Task AppendMeasurementPage()
    {
        if (_selectedBundle == null)
        {
            return;
        }

        // The skip offset is the count of rows already shown, so the next page continues where the
        // last ended; rows dropped for lacking an identifier still count in the source, so later
        // pages can overlap or shift if any are skipped.
        var bundle = _selectedBundle;
        await foreach (var measurement in MeasurementService.GetSortedMeasurements(
                           bundle,
                           "Meta_Index",
                           true,
                           default,
                           _measurements.Count,
                           PageSize))
        {
            // Stops once another database is opened, so its rows are not mixed with this one's.
            if (!ReferenceEquals(bundle, _selectedBundle))
                break;
            if (measurement.Identifier != null)
                _measurements.Add(measurement);
        }
    }

    private void ToggleMeasurement(string measurementId, ChangeEventArgs args)
    {
        // The checkbox value is a boxed bool; anything other than true, including null, counts as
        // unticked.
        if (args.Value is true)
            _selectedIds.Add(measurementId);
        else
            _selectedIds.Remove(measurementId);
    }

    /// <summary>Selects or clears every measurement currently shown.</summary>
    private void ToggleSelectAll(ChangeEventArgs args)
    {
        // Only shown rows are affected; selections from other databases or unloaded pages stay as
        // they are.
        foreach (var measurement in _measurements)
        {
            if (measurement.Identifier == null) continue;
            
            if (args.Value is true)
                _selectedIds.Add(measurement.Identifier);
            else
                _selectedIds.Remove(measurement.Identifier);
        }
    }

    private async Task Import()
    {
        // Guards against an empty import even though the button is disabled in that case.
        if (_selectedIds.Count == 0)
        {
            return;
        }

        _importing = true;
        _error = null;
        StateHasChanged();

        try
        {
            // The selection is copied to a list, so edits to the set after this call do not change
            // what is imported.
            var added = await MeasurementService.CopyMeasurementsToBundle(TargetBundleId!, _selectedIds.ToList());
           
            // The caller is notified before the dialog closes; if either throws, the dialog stays
            // open and shows the message.
            await OnImported.InvokeAsync(added);
            await Close();
        }
        catch (Exception exc)
        {
            _error = exc.Message;
        }
        finally
        {
            _importing = false;
        }
    }
}
