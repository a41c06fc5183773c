/*
 * Renders a comparison window for the measurements selected in a bundle, with Graph, Images and
 * Spectra views. OnInitialized first restores the stored view and images mode. OnInitializedAsync
 * then loads the bundle if needed, fetches each selected measurement with its timestamp, and sorts
 * them. It also checks whether spectra exist before clearing Loading. View and images-mode changes
 * are written back to preferences as they happen.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Zalralix.Components.Compare;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Pages;

[Route("/compare/{BundleId}")]
public partial class Compare : ZalralixWindow
{
    /// <summary>
    /// Preference keys that persist the chosen view and images mode between visits.
    /// </summary>
    private const string ViewPreference = "Compare.View";
    private const string ImagesModePreference = "Compare.ImagesMode";

    [Parameter] public string? BundleId { get; set; }

    [Inject] private IDataTableService DataTableService { get; set; } = null!;

    [Inject] private IMeasurementService MeasurementService { get; set; } = null!;

    [Inject] private IStringLocalizer<Global> L { get; set; } = null!;

    [Inject] private IViewPreferencesService Preferences { get; set; } = null!;

    public override int Width { get; set; } = 1250;

    public override int Height  { get; set; } = 900;

    private bool Loading { get; set; } = true;
    private string ActiveView { get; set; } = "Graph";
    private bool SidebarCollapsed { get; set; } = true;
    private List<CompactMeasurement> Measurements { get; set; } = [];
    private Dictionary<string, DateTimeOffset?> Timestamps { get; } = [];
    private CompareImagesMode _imagesMode;

    private CompareImagesMode ImagesMode
    {
        get => _imagesMode;
        set
        {
            _imagesMode = value;
            // Each assignment through this property is persisted, so OnInitialized sets the field
            // directly to avoid writing back the value it just read.
            Preferences.SetEnum(ImagesModePreference, value);
        }
    }

    protected override void OnInitialized()
    {
        var storedView = Preferences.Get(ViewPreference);
        // Any stored value other than the three known views, including null, falls back to Graph.
        // The sidebar is expanded only for Images.
        ActiveView = storedView is "Graph" or "Images" or "Spectra" ? storedView : "Graph";
        SidebarCollapsed = ActiveView != "Images";
        _imagesMode = Preferences.GetEnum(ImagesModePreference, CompareImagesMode.SideBySide);
    }

    private void SelectView(string view)
    {
        ActiveView = view;
        SidebarCollapsed = view != "Images";
        Preferences.Set(ViewPreference, view);
    }

    private void SelectImagesMode(CompareImagesMode mode)
    {
        ImagesMode = mode;
    }

    private bool HasSpectra { get; set; }

    private string Subtitle => Loading
        ? string.Empty
        : L["{0} measurements — {1}", Measurements.Count, DataTableService.Bundle?.Name ?? string.Empty];

    protected override async Task OnInitializedAsync()
    {
        // The bundle is reloaded only when the route id differs from the one the service already
        // holds.
        if (BundleId is not null && DataTableService.Bundle?.Identifier != BundleId)
        {
            await DataTableService.SetBundle(BundleId);
        }

        var measurements = new List<CompactMeasurement>();
        // Iterates a copied list, so the loop does not enumerate the service's collection across
        // awaits.
        foreach (var identifier in DataTableService.SelectedMeasurements.ToList())
        {
            var measurement = await DataTableService.GetMeasurement(identifier);
            // Measurements without an identifier are skipped, since the identifier keys
            // Timestamps.
            if (measurement?.Identifier is null) continue;
            measurements.Add(measurement);
            Timestamps[measurement.Identifier] = await MeasurementService.GetMeasurementTimestamp(measurement.Identifier);
        }

        Measurements = measurements.OrderBy(MeasurementSortIndex).ToList();
        // A measurement counts as having spectra only when its spectrum data holds more than one
        // entry.
        HasSpectra = Measurements.Any(measurement => SpectrumData.Read(measurement) is { Count: > 1 });

        // A restored Spectra preference cannot be shown without spectra, so the page drops back to
        // Graph.
        if (ActiveView == "Spectra" && !HasSpectra)
        {
            ActiveView = "Graph";
        }

        Loading = false;
    }

    private static int MeasurementSortIndex(CompactMeasurement measurement)
    {
        var meta = measurement.GetMetaFor("Meta_Index");
        try
        {
            // Meta_Index overrides Index when present. For example, "3" sorts as 3, while a value
            // Convert.ToInt32 rejects, such as "abc", throws and falls back to Index.
            return meta is not null ? Convert.ToInt32(meta) : measurement.Index;
        }
        catch (Exception)
        {
            return measurement.Index;
        }
    }
}
