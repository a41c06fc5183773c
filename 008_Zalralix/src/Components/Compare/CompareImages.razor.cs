/*
 * Compares two of the given measurements side by side or as an overlay, using either an image tab
 * both measurements have or a heightmap metric both can resolve. OnParametersSetAsync indexes each
 * measurement's image tabs and picks A and B. RefreshCommonTabs then works out the sources the
 * pair shares, and UpdateImages loads or builds one image per side. For heightmaps, plots are
 * resolved once and cached, can be reduced to a topography band, and are drawn to PNGs on a shared
 * or pinned colour range; a profile slice at ProfilePosition then feeds the parameter, structure
 * and Abbott views. A JavaScript module reports profile drags through OnProfileDragged, and the
 * scale service's Changed event triggers a reload; the render tree is built by hand with fixed
 * sequence numbers.
 */
using CorUI.Controls;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Zalralix.Helpers;
using Zalralix.Services;
using Zalralix.Services.Gloss;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using System.Globalization;

namespace Zalralix.Components.Compare;

/// <summary>
/// Disposable so that the scale-service event handler, the JS drag module and its .NET object
/// reference are released when the component is removed.
/// </summary>
public class CompareImages : ComponentBase, IDisposable
{
    /// <summary>
    /// Stores the chosen source as "tab:&lt;ImageTabType name&gt;" or "heightmap:&lt;metric
    /// id&gt;"; RestoreSource parses these two forms, and SelectTabType and SelectHeightmap write
    /// them.
    /// </summary>
    private const string SourcePreference = "Compare.Source";
    private const string SharedScalePreference = "Compare.SharedScale";
    private const string ProfileHorizontalPreference = "Compare.ProfileHorizontal";
    private const string StructureOverlayPreference = "Compare.StructureOverlay";
    /// <summary>
    /// Added as a bare attribute to every element rendered here so the component's scoped
    /// stylesheet matches them; nested components get it only inside the fragments this class
    /// builds.
    /// </summary>
    private const string CssScope = "b-5k2cppzy46";

    /// <summary>
    /// Data URLs keyed by file id. Entries are never removed, so each file is downloaded and
    /// base64-encoded at most once while the component lives.
    /// </summary>
    private readonly Dictionary<string, string> _imageUrlCache = new();
    /// <summary>
    /// Keyed by measurement identifier and rebuilt only when the selection changes. A measurement
    /// with a null identifier gets no entry, so ImagesFor returns nothing for it.
    /// </summary>
    private readonly Dictionary<string, List<ImageTab>> _imageTabsByMeasurement = new();
    /// <summary>
    /// Keyed by "identifier|metricId". A null result is cached as well, so a metric a measurement
    /// lacks is looked up only once, not on every refresh.
    /// </summary>
    private readonly Dictionary<string, GlossPlot3DData?> _plotCache = new();

    /// <summary>
    /// Makes sure the remembered source is applied only on the first RefreshCommonTabs, so later
    /// changes of A or B keep the source the user has selected in this session.
    /// </summary>
    private bool _sourceRestored;
    private List<ImageTabType> CommonTabTypes { get; set; } = new();
    private List<HeightmapMetricDescriptor> CommonHeightmaps { get; set; } = new();
    private bool SharedScale { get; set; } = true;
    private HeightmapPalette ComparePalette { get; set; } = HeightmapPalette.Rainbow;
    /// <summary>
    /// Default Gaussian-style cutoff in millimetres, also the fallback in AdoptTextureBand when the
    /// stored cutoff is not one of the offered options.
    /// </summary>
    private double CompareCutoffMm { get; set; } = 2.5;
    /// <summary>
    /// Band-derived plots keyed by identifier, metric, band and cutoff, so switching back to an
    /// earlier band or cutoff reuses the filtered surface.
    /// </summary>
    private readonly Dictionary<string, GlossPlot3DData?> _bandPlotCache = new();
    /// <summary>
    /// Fraction from 0 to 1 across the plot width (vertical cut) or height (horizontal cut); 0.5 is
    /// the centre. The drag handlers clamp it into this range.
    /// </summary>
    private double ProfilePosition { get; set; } = 0.5;
    private bool StructureOverlay { get; set; } = true;
    /// <summary>
    /// Abbott analyses keyed like the band cache, so a changed band or cutoff gets its own entry.
    /// </summary>
    private readonly Dictionary<string, AbbottAnalysis?> _abbottCache = new();
    private ElementReference _stageRef;
    private IJSObjectReference? _dragModule;
    private DotNetObjectReference<CompareImages>? _dragRef;
    /// <summary>
    /// Pipe-joined identifiers of the measurement list last initialised for. The order is part of
    /// the key, so the same measurements in a new order initialise again.
    /// </summary>
    private string? _initializedForSelection;
    /// <summary>
    /// Slider state for the overlay modes: Threshold ranges from 1 to 128, Opacity is the
    /// percentage of B over A, and TileSize ranges from 16 to 256 px in steps of 8.
    /// </summary>
    private int Threshold { get; set; } = 25;
    private int Opacity { get; set; } = 50;
    private int TileSize { get; set; } = 64;
    /// <summary>
    /// Token source of the latest UpdateImages run; a new run cancels the previous one so slower,
    /// older loads cannot overwrite newer images.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    private bool _scaleSubscribed;
    /// <summary>
    /// Mode the current Stats belong to; compared with SelectedMode to clear stats from a previous
    /// overlay mode.
    /// </summary>
    private CompareImagesMode _renderedMode;

    [Parameter, EditorRequired]
    public required List<CompactMeasurement> Measurements { get; set; }

    [Parameter]
    public CompareImagesMode SelectedMode { get; set; }

    [Parameter]
    public EventCallback<CompareImagesMode> SelectedModeChanged { get; set; }

    /// <summary>
    /// Icon name and localisation key per mode. ModeLabelKey looks labels up here, and the parent
    /// can use it to build the mode picker.
    /// </summary>
    public static IReadOnlyList<(CompareImagesMode Mode, string Icon, string LabelKey)> ModeEntries { get; } = new (CompareImagesMode, string, string)[]
    {
        (CompareImagesMode.SideBySide, "columns-2", "Side by side"),
        (CompareImagesMode.Blend, "layers", "Blend"),
        (CompareImagesMode.Wipe, "square-split-horizontal", "Wipe"),
        (CompareImagesMode.DiffMask, "diff", "Difference mask"),
        (CompareImagesMode.Subtract, "minus", "Subtract"),
        (CompareImagesMode.Heatmap, "flame", "Heatmap"),
        (CompareImagesMode.InvertBlend, "contrast", "Invert blend"),
        (CompareImagesMode.Checkerboard, "grid-3x3", "Checkerboard"),
        (CompareImagesMode.EdgeOverlay, "scan-line", "Edge overlay")
    };

    [Inject]
    private IMeasurementService MeasurementService { get; set; } = default!;

    [Inject]
    private IMediaUrlService MediaUrls { get; set; } = default!;

    [Inject]
    private IDataTableService DataTableService { get; set; } = default!;

    [Inject]
    private IGraphService GraphService { get; set; } = default!;

    [Inject]
    private Microsoft.Extensions.Localization.IStringLocalizer<Global> L { get; set; } = default!;

    [Inject]
    private IHeightmapScaleService ScaleService { get; set; } = default!;

    [Inject]
    private IViewPreferencesService Preferences { get; set; } = default!;

    [Inject]
    private Microsoft.JSInterop.IJSRuntime Js { get; set; } = default!;

    private CompactMeasurement? MeasurementA { get; set; }
    private CompactMeasurement? MeasurementB { get; set; }
    private ImageTabType SelectedTabType { get; set; }
    private HeightmapMetricDescriptor? SelectedHeightmap { get; set; }
    /// <summary>
    /// Fixed range from the scale service for the current metric and band, or null when the range
    /// is automatic or the metric is HDR.
    /// </summary>
    private HeightmapScale? PinnedScale { get; set; }
    /// <summary>
    /// Range drawn in the colour legend: the pinned range, else the shared min/max of both plots,
    /// else null when each image is scaled by itself.
    /// </summary>
    private HeightmapScale? CompareScale { get; set; }
    private TopographyBand CompareBand { get; set; } = TopographyBand.Original;

    /// <summary>
    /// HDR metrics, and image tabs, always use the original surface. Band filtering, the band
    /// caches and the pinned-scale lookup therefore ignore CompareBand in those cases.
    /// </summary>
    private TopographyBand EffectiveBand =>
        SelectedHeightmap is null || SelectedHeightmap.UseHdr
            ? TopographyBand.Original
            : CompareBand;

    private bool ProfileHorizontal { get; set; }
    private List<GraphCoord>? ProfileA { get; set; }
    private List<GraphCoord>? ProfileB { get; set; }
    private ProfileParameterSet? ProfileParametersA { get; set; }
    private ProfileParameterSet? ProfileParametersB { get; set; }
    private ProfileStructure? StructureA { get; set; }
    private ProfileStructure? StructureB { get; set; }

    /// <summary>
    /// Profile structure is only offered for non-HDR metrics whose axis label contains "µm",
    /// compared case-insensitively.
    /// </summary>
    private bool SupportsStructure =>
        SelectedHeightmap is not null && !SelectedHeightmap.UseHdr &&
        SelectedHeightmap.ValueAxisLabel.Contains("µm", StringComparison.OrdinalIgnoreCase);
    private AbbottAnalysis? AbbottA { get; set; }
    private AbbottAnalysis? AbbottB { get; set; }
    private int SelectedImageIndex { get; set; }
    private string? ImageAUrl { get; set; }
    private string? ImageBUrl { get; set; }
    private ImageCompareStats? Stats { get; set; }

    /// <summary>
    /// Maps the page's mode onto the overlay component's mode. SideBySide falls through to Blend
    /// here, but RenderStage draws two figures for it and never uses this value.
    /// </summary>
    private ImageCompareMode OverlayMode => SelectedMode switch
    {
        CompareImagesMode.Blend => ImageCompareMode.Blend,
        CompareImagesMode.Wipe => ImageCompareMode.Wipe,
        CompareImagesMode.DiffMask => ImageCompareMode.DiffMask,
        CompareImagesMode.Subtract => ImageCompareMode.Subtract,
        CompareImagesMode.Heatmap => ImageCompareMode.Heatmap,
        CompareImagesMode.InvertBlend => ImageCompareMode.InvertBlend,
        CompareImagesMode.Checkerboard => ImageCompareMode.Checkerboard,
        CompareImagesMode.EdgeOverlay => ImageCompareMode.EdgeOverlay,
        _ => ImageCompareMode.Blend
    };

    /// <summary>
    /// Zero until both sides are set, one for a heightmap (a single generated image per side),
    /// otherwise the smaller image count of the two; for example, 7 images for A and 5 for B gives
    /// 5.
    /// </summary>
    private int ImageCount => MeasurementA is null || MeasurementB is null
        ? 0
        : SelectedHeightmap is not null
            ? 1
            : Math.Min(ImagesFor(MeasurementA, SelectedTabType).Count, ImagesFor(MeasurementB, SelectedTabType).Count);

    /// <summary>
    /// False when the pair shares neither an image tab nor a heightmap metric; the toolbar then
    /// hides the source picker and the body shows a placeholder.
    /// </summary>
    private bool HasAnySource => CommonTabTypes.Count > 0 || CommonHeightmaps.Count > 0;

    /// <summary>
    /// Invariant formatting keeps "." as the decimal separator whatever the UI culture; a position
    /// of 0.3333 gives "left: 33.33%" for a vertical cut.
    /// </summary>
    private string CutLineStyle => ProfileHorizontal
        ? $"top: {(ProfilePosition * 100).ToString("0.##", CultureInfo.InvariantCulture)}%"
        : $"left: {(ProfilePosition * 100).ToString("0.##", CultureInfo.InvariantCulture)}%";

    private const string CutLineColor = "#ff3b30";

    /// <summary>
    /// Used only for the LED image tab; indexes past the last label fall back to the numbered
    /// "Image n" label in ImageLabel.
    /// </summary>
    private static readonly string[] LedLabels = { "LED 1 (0°)", "LED 2 (60°)", "LED 3 (120°)", "LED 4 (180°)", "LED 5 (240°)", "LED 6 (300°)", "Spot LED" };

    /// <summary>
    /// Heightmap labels are localisation keys from the descriptor, while tab labels come from
    /// TabLabel.
    /// </summary>
    private string SelectedSourceLabel => SelectedHeightmap is not null
        ? L[SelectedHeightmap.TabLabel]
        : TabLabel(SelectedTabType);

    /// <summary>
    /// Unknown palettes are shown by their enum name without localisation.
    /// </summary>
    private string PaletteLabel(HeightmapPalette palette) => palette switch
    {
        HeightmapPalette.GreyScale => L["Greyscale"],
        HeightmapPalette.Rainbow => L["Rainbow"],
        HeightmapPalette.Glacial => L["Glacial"],
        HeightmapPalette.Embers => L["Embers"],
        _ => palette.ToString()
    };

    /// <summary>
    /// Only the global toggles are read here; palette, band and cutoff are stored per metric and
    /// read when a heightmap becomes selected.
    /// </summary>
    protected override void OnInitialized()
    {
        SharedScale = Preferences.GetBool(SharedScalePreference, true);
        ProfileHorizontal = Preferences.GetBool(ProfileHorizontalPreference, false);
        StructureOverlay = Preferences.GetBool(StructureOverlayPreference, true);
    }

    protected override async Task OnParametersSetAsync()
    {
        // Stats describe the previous overlay mode, so they are cleared until the ImageCompare
        // component reports new ones.
        if (_renderedMode != SelectedMode)
        {
            _renderedMode = SelectedMode;
            Stats = null;
        }

        // With fewer than two measurements nothing is loaded; BuildRenderTree shows the selection
        // placeholder instead.
        if (Measurements.Count < 2)
        {
            return;
        }

        // Parameters are set again on every parent render, so work is skipped unless the list of
        // identifiers actually changed.
        var selection = string.Join("|", Measurements.Select(measurement => measurement.Identifier));
        if (_initializedForSelection == selection)
        {
            return;
        }

        _initializedForSelection = selection;
        // Tabs are indexed before A and B are chosen, because ImagesFor and RefreshCommonTabs read
        // this dictionary.
        _imageTabsByMeasurement.Clear();
        foreach (var measurement in Measurements)
        {
            if (measurement.Identifier is not null)
            {
                _imageTabsByMeasurement[measurement.Identifier] = ImageTabBuilder.Build(measurement);
            }
        }

        // The first active data-table reference whose measurement is in the list becomes A;
        // without one, A is the first measurement.
        var referencedMeasurementId = DataTableService.ActiveReferences
            .Select(reference => reference.MeasurementId)
            .FirstOrDefault(id => id is not null && Measurements.Any(measurement => measurement.Identifier == id));
        MeasurementA = Measurements.FirstOrDefault(measurement => measurement.Identifier == referencedMeasurementId) ?? Measurements[0];
        // B is the first measurement whose identifier differs from A's; if every entry shares that
        // identifier, B falls back to the last entry, which can be the same as A.
        MeasurementB = Measurements.FirstOrDefault(measurement => measurement.Identifier != MeasurementA.Identifier) ?? Measurements[^1];
        // Sources must be settled first, because UpdateImages branches on SelectedHeightmap and
        // CommonTabTypes.
        await RefreshCommonTabs();
        await UpdateImages();
    }

    private async Task RefreshCommonTabs()
    {
        // Keeps every ImageTabType for which both measurements have at least one image file; enum
        // order decides the order in the picker.
        CommonTabTypes = Enum.GetValues<ImageTabType>()
            .Where(tabType => MeasurementA != null && MeasurementB != null && ImagesFor(MeasurementA, tabType).Count > 0 && ImagesFor(MeasurementB, tabType).Count > 0)
            .ToList();

        CommonHeightmaps = new List<HeightmapMetricDescriptor>();
        // Each metric described by the data bundle is checked on both sides. B is only resolved
        // when A found a plot, and both results land in the plot cache for later use.
        foreach (var descriptor in HeightmapMetricConvention.DescribeBundle(DataTableService.Bundle))
        {
            var plotA = await ResolvePlot(MeasurementA!, descriptor);
            var plotB = plotA == null ? null : await ResolvePlot(MeasurementB!, descriptor);
            if (plotB != null)
            {
                CommonHeightmaps.Add(descriptor);
            }
        }

        // Remember the chosen source across visits (palette and shared scale are
        // already remembered), falling back to the first available source.
        if (!_sourceRestored)
        {
            _sourceRestored = true;
            RestoreSource();
        }

        // A heightmap the new pair does not share is dropped, so the tab fallback below can take
        // over.
        if (SelectedHeightmap is not null && CommonHeightmaps.All(d => d.MetricId != SelectedHeightmap.MetricId))
        {
            SelectedHeightmap = null;
        }

        // When the current tab is not shared, the first common tab is used, or the enum default
        // when there is none. With no tabs but at least one heightmap, the first heightmap is
        // selected along with its remembered palette and band.
        if (SelectedHeightmap is null && !CommonTabTypes.Contains(SelectedTabType))
        {
            SelectedTabType = CommonTabTypes.FirstOrDefault();
            if (CommonTabTypes.Count == 0 && CommonHeightmaps.Count > 0)
            {
                SelectedHeightmap = CommonHeightmaps[0];
                ComparePalette = RememberedPalette(SelectedHeightmap);
                AdoptTextureBand(SelectedHeightmap);
            }
        }

        // Clamps the image index into the new count: index 4 with ImageCount 3 becomes 2, and any
        // index with ImageCount 0 becomes 0.
        SelectedImageIndex = Math.Min(SelectedImageIndex, Math.Max(0, ImageCount - 1));
    }

    private async Task<GlossPlot3DData?> ResolvePlot(CompactMeasurement measurement, HeightmapMetricDescriptor descriptor)
    {
        // Measurements without an identifier cannot be cached or loaded, so they count as having
        // no plot.
        if (measurement?.Identifier is null)
        {
            return null;
        }

        var key = measurement.Identifier + "|" + descriptor.MetricId;
        if (_plotCache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        // One metric id goes through the gloss-specific resolver and every other id through the
        // generic Plot3D resolver; both load files through the measurement service.
        var resolved = descriptor.MetricId == "Pd3D0002"
            ? await GlossCompactMeasurementParser.TryResolveGlossPlot3D(
                measurement, MeasurementService.LoadFile, CancellationToken.None)
            : await GlossCompactMeasurementParser.TryResolvePlot3D(
                measurement, descriptor.MetricId, MeasurementService.LoadFile, CancellationToken.None);

        // A result that was not found is stored as null, so later calls return null from the
        // cache.
        var plot = resolved.Found ? resolved.Plot : null;
        _plotCache[key] = plot;
        return plot;
    }

    private List<FileReference> ImagesFor(CompactMeasurement measurement, ImageTabType tabType)
    {
        // Returns a fresh empty list when the measurement was not indexed, so callers can always
        // use Count and ElementAtOrDefault.
        if (measurement.Identifier is null || !_imageTabsByMeasurement.TryGetValue(measurement.Identifier, out var tabs))
        {
            return new List<FileReference>();
        }

        // Flattens the tabs of this type into their file collections and files, keeping only those
        // whose MIME type starts with "image/"; files with a null MIME type are left out.
        return tabs
            .Where(tab => tab.Type == tabType)
            .SelectMany(tab => tab.FileCollections)
            .SelectMany(collection => collection.Files)
            .Where(file => file.MimeType?.StartsWith("image/") == true)
            .ToList();
    }

    private async Task SelectMeasurementA(CompactMeasurement measurement)
    {
        // A new A can share a different set of sources with B, so the sources are recomputed
        // before images load.
        MeasurementA = measurement;
        await RefreshCommonTabs();
        await UpdateImages();
    }

    private async Task SelectMeasurementB(CompactMeasurement measurement)
    {
        MeasurementB = measurement;
        await RefreshCommonTabs();
        await UpdateImages();
    }

    private async Task SwapMeasurements()
    {
        (MeasurementA, MeasurementB) = (MeasurementB, MeasurementA);
        await UpdateImages();
    }

    // A remembered heightmap source only applies when both measurements have it;
    // a remembered image tab only when both measurements have it.
    private void RestoreSource()
    {
        // Any value other than the two prefixed forms, including no stored value, leaves the
        // current selection as it is.
        var source = Preferences.Get(SourcePreference);
        if (source?.StartsWith("heightmap:", StringComparison.Ordinal) == true)
        {
            // The range slice strips the prefix: "heightmap:X1" yields the metric id "X1".
            var descriptor = CommonHeightmaps.FirstOrDefault(d => d.MetricId == source["heightmap:".Length..]);
            if (descriptor is not null)
            {
                SelectedHeightmap = descriptor;
                ComparePalette = RememberedPalette(descriptor);
                AdoptTextureBand(descriptor);
            }
        }
        else if (source?.StartsWith("tab:", StringComparison.Ordinal) == true &&
                 Enum.TryParse<ImageTabType>(source["tab:".Length..], out var tabType) &&
                 CommonTabTypes.Contains(tabType))
        {
            SelectedTabType = tabType;
            SelectedHeightmap = null;
        }
    }

    // Matches the 3D page so a topography reads the same everywhere.
    private HeightmapPalette RememberedPalette(HeightmapMetricDescriptor descriptor) =>
        Preferences.GetEnum(HeightmapPalettes.PreferenceKey(descriptor.MetricId), descriptor.DefaultPalette);

    private async Task SelectTabType(ImageTabType tabType)
    {
        // The choice is stored before loading, so it is remembered even if the load is later
        // cancelled.
        Preferences.Set(SourcePreference, $"tab:{tabType}");
        SelectedTabType = tabType;
        SelectedHeightmap = null;
        // Another source can have fewer images, so the index restarts at the first image.
        SelectedImageIndex = 0;
        await UpdateImages();
    }

    private async Task SelectHeightmap(HeightmapMetricDescriptor descriptor)
    {
        Preferences.Set(SourcePreference, "heightmap:" + descriptor.MetricId);
        SelectedHeightmap = descriptor;
        ComparePalette = RememberedPalette(descriptor);
        AdoptTextureBand(descriptor);
        SelectedImageIndex = 0;
        await UpdateImages();
    }

    // Shares the texture band remembered for this metric with the 3D view.
    private void AdoptTextureBand(HeightmapMetricDescriptor descriptor)
    {
        // These per-metric keys are the ones the 3D view uses, so band and cutoff carry over
        // between the two pages.
        CompareBand = Preferences.GetEnum("Heightmap.Band." + descriptor.MetricId, TopographyBand.Original);
        var cutoff = Preferences.GetDouble("Heightmap.Cutoff." + descriptor.MetricId, 2.5);
        // The stored cutoff must match one of the offered options exactly; any other value falls
        // back to 2.5 mm.
        CompareCutoffMm = HeightmapTopographyMath.CutoffOptionsMm.Contains(cutoff) ? cutoff : 2.5;
    }

    // Reworks both textures together: the two bands have to stay directly
    // comparable, so the pair moves as one.
    private async Task SelectCompareBand(TopographyBand band)
    {
        // Re-selecting the current band returns early, so the PNGs are not rebuilt for nothing.
        if (CompareBand == band)
        {
            return;
        }

        CompareBand = band;
        await UpdateImages();
    }

    private async Task SelectCompareCutoff(double cutoffMm)
    {
        // Same early return as for the band: an unchanged cutoff leaves the images as they are.
        if (CompareCutoffMm == cutoffMm)
        {
            return;
        }

        CompareCutoffMm = cutoffMm;
        await UpdateImages();
    }

    // With a topography band applied, the colour scale must be computed over
    // the derived surfaces instead of the raw heightmap.
    private async Task<GlossPlot3DData?> ResolveComparedPlot(CompactMeasurement measurement, HeightmapMetricDescriptor descriptor)
    {
        var plot = await ResolvePlot(measurement, descriptor);
        // Without a band other than Original the raw plot is used directly, and a missing plot is
        // passed on as null.
        if (plot is null || EffectiveBand == TopographyBand.Original)
        {
            return plot;
        }

        var key = $"{measurement.Identifier}|{descriptor.MetricId}|{EffectiveBand}|{CompareCutoffMm}";
        if (_bandPlotCache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        // Band and cutoff are copied before Task.Run so the background computation uses the values
        // of this call, even if the user changes them during the await.
        var band = EffectiveBand;
        var cutoffMm = CompareCutoffMm;
        var derived = await Task.Run(() => HeightmapTopographyMath.BuildBandPlot(plot, band, cutoffMm));
        _bandPlotCache[key] = derived;
        return derived;
    }

    private async Task ToggleSharedScale()
    {
        // The new value is stored right away; UpdateImages then recomputes the shared range or
        // leaves each image scaled on its own.
        SharedScale = !SharedScale;
        Preferences.SetBool(SharedScalePreference, SharedScale);
        await UpdateImages();
    }

    private async Task SelectComparePalette(HeightmapPalette palette)
    {
        if (ComparePalette == palette)
        {
            return;
        }

        ComparePalette = palette;
        // The palette is only remembered per metric while a heightmap is selected; for image tabs
        // it is kept in memory only.
        if (SelectedHeightmap is not null)
        {
            Preferences.SetEnum(HeightmapPalettes.PreferenceKey(SelectedHeightmap.MetricId), palette);
        }
        await UpdateImages();
    }

    private async Task SelectImageIndex(int index)
    {
        // No range check here: the index comes from RenderImageItems, which only offers indexes
        // below ImageCount.
        SelectedImageIndex = index;
        await UpdateImages();
    }

    /// <summary>
    /// Input that does not parse as an integer keeps the previous opacity; the threshold and
    /// tile-size handlers below follow the same rule.
    /// </summary>
    private void OnOpacityInput(ChangeEventArgs args) =>
        Opacity = int.TryParse(args.Value?.ToString(), out var value) ? value : Opacity;

    private void OnThresholdInput(ChangeEventArgs args) =>
        Threshold = int.TryParse(args.Value?.ToString(), out var value) ? value : Threshold;

    private void OnTileSizeInput(ChangeEventArgs args) =>
        TileSize = int.TryParse(args.Value?.ToString(), out var value) ? value : TileSize;

    private async Task UpdateImages()
    {
        // Everything shown is cleared first, so the stage shows its spinner and no stale image or
        // legend remains while loading.
        Stats = null;
        ImageAUrl = null;
        ImageBUrl = null;
        CompareScale = null;
        PinnedScale = null;

        if (MeasurementA is null || MeasurementB is null)
        {
            return;
        }

        // Cancelling the previous run makes its cancellation checks fail, so it stops before
        // assigning URLs.
        if (_loadCts is not null)
        {
            await _loadCts.CancelAsync();
            _loadCts.Dispose();
        }
        var cts = _loadCts = new CancellationTokenSource();
        var ct = cts.Token;

        if (SelectedHeightmap is not null)
        {
            var (urlA, urlB) = await BuildHeightmapImages(SelectedHeightmap, ct);
            // Returning here without assignment leaves the URLs to the newer run that replaced
            // this token.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            ImageAUrl = urlA;
            ImageBUrl = urlB;
            // Profiles are only computed for heightmaps; image tabs have no plot to cut.
            await UpdateProfiles();
            return;
        }

        if (CommonTabTypes.Count == 0)
        {
            return;
        }

        // ElementAtOrDefault gives null past the end, so a side with fewer images leaves the stage
        // loading.
        var fileA = ImagesFor(MeasurementA, SelectedTabType).ElementAtOrDefault(SelectedImageIndex);
        var fileB = ImagesFor(MeasurementB, SelectedTabType).ElementAtOrDefault(SelectedImageIndex);
        if (fileA is null || fileB is null)
        {
            return;
        }

        // Image loads do not receive the token; cancellation is only checked once both have
        // finished.
        var loadedA = await LoadImageUrl(fileA);
        var loadedB = await LoadImageUrl(fileB);
        if (ct.IsCancellationRequested)
        {
            return;
        }
        ImageAUrl = loadedA;
        ImageBUrl = loadedB;
    }

    private async Task UpdateProfiles()
    {
        // Profile results are cleared before recomputing, so the charts disappear when either plot
        // is missing.
        ProfileA = null;
        ProfileB = null;
        ProfileParametersA = null;
        ProfileParametersB = null;
        StructureA = null;
        StructureB = null;
        if (SelectedHeightmap is null)
        {
            return;
        }

        var plotA = await ResolvePlot(MeasurementA!, SelectedHeightmap);
        var plotB = await ResolvePlot(MeasurementB!, SelectedHeightmap);
        if (plotA is null || plotB is null)
        {
            return;
        }

        // Both profiles are cut from the raw plots at the same ProfilePosition and orientation.
        ProfileA = BuildProfile(MeasurementA!, plotA, SelectedHeightmap);
        ProfileB = BuildProfile(MeasurementB!, plotB, SelectedHeightmap);

        // Drop the waviness the selected band removes, so R/Ra/Rq and the 3-D
        // parameters describe the same filtered profile as texture, stats
        // and Abbott curve.
        if (SelectedHeightmap.UseHdr)
        {
            // HDR profiles have no band filtering, so parameters come straight from the unfiltered
            // line.
            ProfileParametersA = ProfileParameterMath.FromProfileLine(ProfileA);
            ProfileParametersB = ProfileParameterMath.FromProfileLine(ProfileB);
        }
        else
        {
            var band = EffectiveBand;
            // When FilterProfileLine returns null, the unfiltered line is kept and used for
            // parameters and structure.
            ProfileA = ProfileParameterMath.FilterProfileLine(ProfileA, band, CompareCutoffMm)?.ToList() ?? ProfileA;
            ProfileB = ProfileParameterMath.FilterProfileLine(ProfileB, band, CompareCutoffMm)?.ToList() ?? ProfileB;
            // The band's prefix is handed to the parameter set so its names match the filtered
            // band.
            ProfileParametersA = ProfileParameterMath.FromFilteredProfileLine(ProfileA, ProfileParameterMath.PrefixOf(band));
            ProfileParametersB = ProfileParameterMath.FromFilteredProfileLine(ProfileB, ProfileParameterMath.PrefixOf(band));
        }

        // Structure is computed only when the overlay is switched on and the metric supports it;
        // otherwise both stay null and the structure strip is hidden.
        if (StructureOverlay && SupportsStructure)
        {
            StructureA = ProfileStructureMath.FromProfileLine(ProfileA);
            StructureB = ProfileStructureMath.FromProfileLine(ProfileB);
        }

        // Abbott curves use the band-derived plot when one exists, else the raw plot, so they
        // describe the same surface as the textures.
        AbbottA = await GetAbbott(MeasurementA!, await ResolveComparedPlot(MeasurementA!, SelectedHeightmap) ?? plotA, SelectedHeightmap);
        AbbottB = await GetAbbott(MeasurementB!, await ResolveComparedPlot(MeasurementB!, SelectedHeightmap) ?? plotB, SelectedHeightmap);
    }

    private async Task SetStructureOverlay(bool enabled)
    {
        StructureOverlay = enabled;
        // The preference is stored before recomputing; only profiles change, the images stay as
        // they are.
        Preferences.SetBool(StructureOverlayPreference, enabled);
        await UpdateProfiles();
    }

    private async Task<AbbottAnalysis?> GetAbbott(CompactMeasurement measurement, GlossPlot3DData plot, HeightmapMetricDescriptor descriptor)
    {
        // The key uses EffectiveBand and the cutoff, so HDR metrics share one entry per
        // measurement whatever band is chosen.
        var key = $"{measurement?.Identifier}::{descriptor.MetricId}::{EffectiveBand}::{CompareCutoffMm}";
        if (_abbottCache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        // The analysis runs on the thread pool and its result is cached even when it is null.
        var analysis = await Task.Run(() => HeightmapTopographyMath.ComputeAbbott(plot));
        _abbottCache[key] = analysis;
        return analysis;
    }

    private List<GraphCoord>? BuildProfile(CompactMeasurement measurement, GlossPlot3DData plot, HeightmapMetricDescriptor descriptor)
    {
        // Converts the fraction into a pixel index; position 0.5 on 101 columns gives column 50,
        // and a single row gives row 0 because of the Math.Max guard.
        var profilePoint = new GlossPoint2d(
            (int)Math.Round(ProfilePosition * Math.Max(0, plot.Columns - 1)),
            (int)Math.Round(ProfilePosition * Math.Max(0, plot.Rows - 1)));
        if (descriptor.UseHdr)
        {
            // HDR profiles need the measurement's gloss value and centre pixel; the boolean result
            // of TryParseComPixel is not checked, so a failed parse passes whatever value the out
            // parameter holds.
            var glossGu = GlossCompactMeasurementParser.TryParseGlossGu(measurement);
            GlossCompactMeasurementParser.TryParseComPixel(measurement, out var profileCentre);
            return GlossProfileGraphMath.Render2DGlossGraphFrom3DGraph(
                plot, ProfileHorizontal, new GlossPoint2d(profileCentre.X, profileCentre.Y), profilePoint,
                100,
                glossGu);
        }
        // Non-HDR profiles use the fixed point (0, Rows) in place of the parsed centre pixel.
        return GlossProfileGraphMath.Render2DGlossGraphFrom3DGraph(
            plot, ProfileHorizontal, new GlossPoint2d(0, plot.Rows), profilePoint);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs after every render until the module is loaded; while there is no source, the stage
        // element that the module registers on is not rendered.
        if (_dragModule is not null || !HasAnySource)
        {
            return;
        }
        try
        {
            _dragRef = DotNetObjectReference.Create(this);
            // If import or register throws, the exception is swallowed. A failed import leaves
            // _dragModule null, so the next render tries again.
            _dragModule = await Js.InvokeAsync<IJSObjectReference>("import", "./_content/Zalralix/Components/Compare/CompareImages.razor.js");
            await _dragModule.InvokeVoidAsync("register", _stageRef, _dragRef);
        }
        catch
        {
        }
    }

    private async Task OnWipeMoved(double position)
    {
        // Wipe moves only drive the profile slice in heightmap mode; for image tabs the wipe stays
        // inside ImageCompare.
        if (SelectedHeightmap is null)
        {
            return;
        }
        ProfilePosition = Math.Clamp(position, 0, 1);
        await UpdateProfiles();
    }

    [JSInvokable]
    public async Task OnProfileDragged(double position)
    {
        ProfilePosition = Math.Clamp(position, 0, 1);
        await UpdateProfiles();
        StateHasChanged();
    }

    private async Task ToggleProfileOrientation()
    {
        // Only the slice changes with orientation; the images stay as they are.
        ProfileHorizontal = !ProfileHorizontal;
        Preferences.SetBool(ProfileHorizontalPreference, ProfileHorizontal);
        await UpdateProfiles();
    }

    private async Task<(string? UrlA, string? UrlB)> BuildHeightmapImages(HeightmapMetricDescriptor descriptor, CancellationToken ct)
    {
        var plotA = await ResolveComparedPlot(MeasurementA!, descriptor);
        var plotB = await ResolveComparedPlot(MeasurementB!, descriptor);
        // Either side missing, or a newer run already started, yields no images and leaves the
        // stage loading.
        if (plotA is null || plotB is null || ct.IsCancellationRequested)
        {
            return (null, null);
        }

        // The subscription is set up on the first heightmap build, because only heightmaps use the
        // scale service.
        EnsureScaleSubscription();

        // A pinned range belongs to its band; HDR images are never pinned.
        PinnedScale = descriptor.UseHdr ? null : await ScaleService.GetFixed(descriptor.MetricId, EffectiveBand);
        // Both values stay null when each image should be scaled to its own range.
        float? sharedMin = null;
        float? sharedMax = null;
        if (PinnedScale is not null)
        {
            sharedMin = (float)PinnedScale.Min;
            sharedMax = (float)PinnedScale.Max;
        }
        else if (!descriptor.UseHdr && SharedScale && plotA.HeightData.Length > 0 && plotB.HeightData.Length > 0)
        {
            // Min and max over both surfaces: heights from -3 to 5 for A and -1 to 8 for B give a
            // shared range of -3 to 8.
            sharedMin = Math.Min(plotA.HeightData.Min(), plotB.HeightData.Min());
            sharedMax = Math.Max(plotA.HeightData.Max(), plotB.HeightData.Max());
        }

        // A pinned scale wins; a derived shared range is marked as not fixed so the legend offers
        // to pin it.
        CompareScale = PinnedScale ??
            (sharedMin is null || sharedMax is null
                ? null
                : new HeightmapScale(sharedMin.Value, sharedMax.Value, false));

        // Non-null locals are captured by the background lambda below instead of the mutable
        // properties.
        var measurementA = MeasurementA!;
        var measurementB = MeasurementB!;
        // Building two high-resolution PNGs is heavy; keep it off the
        // rendering thread.
        var pngs = await Task.Run(() => (
            PngA: GraphService.BuildHeightmapComparePng(measurementA, plotA, descriptor.UseHdr, ComparePalette, sharedMin, sharedMax),
            PngB: GraphService.BuildHeightmapComparePng(measurementB, plotB, descriptor.UseHdr, ComparePalette, sharedMin, sharedMax)), ct);

        // The resolved range is part of the key, so a changed range gets new
        // images.
        var range = FormattableString.Invariant($"{sharedMin}-{sharedMax}");

        var urlA = pngs.PngA == null
            ? null
            : await MediaUrls.GetOrCreateUrl(CompareImageKey(measurementA, descriptor, range), "image/png", () => Task.FromResult(pngs.PngA)!);
        var urlB = pngs.PngB == null
            ? null
            : await MediaUrls.GetOrCreateUrl(CompareImageKey(measurementB, descriptor, range), "image/png", () => Task.FromResult(pngs.PngB)!);
        return (urlA, urlB);
    }

    private void EnsureScaleSubscription()
    {
        // The flag guards against adding the handler twice, which would reload twice per change,
        // and tells Dispose whether to unsubscribe.
        if (_scaleSubscribed)
        {
            return;
        }
        ScaleService.Changed += OnScaleChanged;
        _scaleSubscribed = true;
    }

    private Task PinCompareScale((double Min, double Max) range)
    {
        // Pins the range for the current metric and band. The view refreshes through
        // OnScaleChanged when the service raises Changed for this metric.
        return SelectedHeightmap is null
            ? Task.CompletedTask
            : ScaleService.SetFixed(SelectedHeightmap.MetricId, EffectiveBand,
                new HeightmapScale(range.Min, range.Max, true));
    }

    private Task ResetCompareScale()
    {
        // Passing null clears the pinned range for this metric and band.
        return SelectedHeightmap is null
            ? Task.CompletedTask
            : ScaleService.SetFixed(SelectedHeightmap.MetricId, EffectiveBand, null);
    }

    private void OnScaleChanged(string metricId)
    {
        // Changes to other metrics are ignored. The event can arrive outside the renderer's
        // context, so the reload and re-render go through InvokeAsync, and its task is not
        // awaited.
        if (SelectedHeightmap?.MetricId == metricId)
        {
            InvokeAsync(async () =>
            {
                await UpdateImages();
                StateHasChanged();
            });
        }
    }

    public void Dispose()
    {
        if (_scaleSubscribed)
        {
            // Unsubscribing keeps the service from holding this component and calling it after
            // removal.
            ScaleService.Changed -= OnScaleChanged;
        }
        if (_dragModule is not null)
        {
            // Dispose is synchronous, so unregistering and disposing the module are chained as a
            // continuation and not awaited.
            _dragModule.InvokeVoidAsync("unregister", _stageRef).AsTask().ContinueWith(_ => _dragModule.DisposeAsync().AsTask());
        }
        // Releases the reference handed to JavaScript in OnAfterRenderAsync.
        _dragRef?.Dispose();
    }

    /// <summary>
    /// Every input to the picture is part of the key; for example, switching the palette from
    /// Rainbow to Glacial changes only that segment and so yields a distinct cached image.
    /// </summary>
    private string CompareImageKey(CompactMeasurement measurement, HeightmapMetricDescriptor descriptor, string? sharedRange) =>
        $"hm-cmp::{measurement?.Identifier}::{descriptor.MetricId}::{ComparePalette}::{EffectiveBand}::{CompareCutoffMm}::{sharedRange}";

    private async Task<string?> LoadImageUrl(FileReference file)
    {
        // Cached data URLs are returned without touching the measurement service.
        if (_imageUrlCache.TryGetValue(file.Id, out var cached))
        {
            return cached;
        }

        var data = await MeasurementService.LoadFile(file.Id);
        // Empty file data returns null without caching, so the file is loaded again on the next
        // attempt.
        if (data.Length == 0)
        {
            return null;
        }

        // Inlined as a data URL so the <img> renders synchronously with the markup,
        // instead of waiting for a second round-trip of runtime JS interop.
        var url = $"data:{file.MimeType};base64,{Convert.ToBase64String(data)}";
        _imageUrlCache[file.Id] = url;
        return url;
    }

    /// <summary>
    /// A null measurement, such as an unset A or B during the first render, is shown as an empty
    /// label.
    /// </summary>
    private static string MeasurementPickerLabel(CompactMeasurement measurement) =>
        measurement == null ? "" : CompareMeasurementLabels.Describe(measurement);

    /// <summary>
    /// Uses the label of the first tab of this type found in any measurement, falling back to the
    /// enum name, then localises that text.
    /// </summary>
    private string TabLabel(ImageTabType tabType) =>
        L[_imageTabsByMeasurement.Values.SelectMany(tabs => tabs).FirstOrDefault(tab => tab.Type == tabType)?.Label ?? tabType.ToString()];

    /// <summary>
    /// LED images get fixed angle labels: index 2 gives "LED 3 (120°)". Other tabs, and LED indexes
    /// past the table, get "Image n" with n one-based.
    /// </summary>
    private string ImageLabel(int index) =>
        SelectedTabType == ImageTabType.LedImage && index < LedLabels.Length
            ? LedLabels[index]
            : L["Image {0}", index + 1];

    public static string ModeLabelKey(CompareImagesMode mode)
    {
        // A mode missing from ModeEntries yields the default tuple whose LabelKey is null, so the
        // enum name is used.
        return ModeEntries.FirstOrDefault(entry => entry.Mode == mode).LabelKey ?? mode.ToString();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The placeholder uses its own sequence range starting at 0, apart from the main layout's
        // range.
        if (Measurements.Count < 2)
        {
            RenderPlaceholder(builder, 0, "images", L["Select at least two measurements to compare images"].Value);
            return;
        }

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "compare-images");
        // Sequence numbers are fixed per call site so the renderer's diff can match elements
        // across renders; helpers receive a base and add offsets.
        builder.AddAttribute(12, CssScope);
        RenderToolbar(builder);
        if (!HasAnySource)
        {
            RenderPlaceholder(builder, 30, "image-off", L["The selected measurements have no common image type"].Value);
        }
        else
        {
            // Mode parameters and the stage only exist when a common source exists.
            RenderModeParameters(builder);
            RenderStage(builder);
            // Profile charts need a heightmap and two non-empty profiles.
            if (SelectedHeightmap is not null && ProfileA is { Count: > 0 } && ProfileB is { Count: > 0 })
            {
                RenderProfileCharts(builder, SelectedHeightmap);
            }
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Takes the sequences from base to base+8, including the icon's three from base+3.
    /// </summary>
    private void RenderPlaceholder(RenderTreeBuilder builder, int sequence, string icon, string message)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", "images-placeholder");
        builder.AddAttribute(sequence + 2, CssScope);
        RenderIcon(builder, sequence + 3, icon, 42);
        builder.OpenElement(sequence + 6, "span");
        builder.AddAttribute(sequence + 7, CssScope);
        builder.AddContent(sequence + 8, message);
        builder.CloseElement();
        builder.CloseElement();
    }

    private static void RenderIcon(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        builder.OpenComponent<LucideIcon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.AddComponentParameter(sequence + 2, "Size", size);
        builder.CloseComponent();
    }

    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "images-toolbar");
        builder.AddAttribute(22, CssScope);

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "picker-group");
        builder.AddAttribute(25, CssScope);
        RenderPickerLabel(builder, 26, "A");
        // The menu items are built from Measurements, and selecting one calls SelectMeasurementA.
        RenderMenu(builder, 30, PickerButton(MeasurementPickerLabel(MeasurementA!)), MeasurementItems(SelectMeasurementA));
        builder.OpenElement(40, "button");
        builder.AddAttribute(41, "class", "nav icon swap-button");
        builder.AddAttribute(42, "title", L["Swap images"].Value);
        builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SwapMeasurements));
        builder.AddAttribute(44, CssScope);
        RenderIcon(builder, 45, "arrow-left-right", 16);
        builder.CloseElement();
        RenderPickerLabel(builder, 50, "B");
        RenderMenu(builder, 60, PickerButton(MeasurementPickerLabel(MeasurementB!)), MeasurementItems(SelectMeasurementB));
        builder.CloseElement();

        if (HasAnySource)
        {
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "picker-group");
            builder.AddAttribute(72, CssScope);
            RenderMenu(builder, 73, PickerButton(SelectedSourceLabel), RenderSourceItems);
            // The image picker is hidden when there is only one image per side, which is always
            // the case for heightmaps.
            if (ImageCount > 1)
            {
                RenderMenu(builder, 80, PickerButton(ImageLabel(SelectedImageIndex)), RenderImageItems);
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private static void RenderPickerLabel(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenElement(sequence, "span");
        builder.AddAttribute(sequence + 1, "class", "picker-label");
        builder.AddAttribute(sequence + 2, CssScope);
        builder.AddContent(sequence + 3, text);
        builder.CloseElement();
    }

    /// <summary>
    /// Wraps the item fragment in a styled list container; the inner builder numbers its own frames
    /// from 0.
    /// </summary>
    private static void RenderMenu(RenderTreeBuilder builder, int sequence, RenderFragment button, RenderFragment items)
    {
        builder.OpenComponent<Menu>(sequence);
        builder.AddComponentParameter(sequence + 1, "ContentClass", "list");
        builder.AddComponentParameter(sequence + 2, "ButtonClass", "picker-button");
        builder.AddComponentParameter(sequence + 3, "MenuButton", button);
        builder.AddComponentParameter(sequence + 4, "MenuContent", (RenderFragment)(content =>
        {
            content.OpenElement(0, "div");
            content.AddAttribute(1, "class", "button-list");
            content.AddAttribute(2, CssScope);
            content.AddContent(3, items);
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The swatch takes sequences 0 to 3, the label 4 to 7, and the chevron icon 8 to 10, so they
    /// never collide.
    /// </summary>
    private static RenderFragment PickerButton(string label, string? swatchGradient = null) => button =>
    {
        if (swatchGradient is not null)
        {
            RenderSwatch(button, 0, swatchGradient);
        }
        button.OpenElement(4, "span");
        button.AddAttribute(5, "class", "picker-value");
        button.AddAttribute(6, CssScope);
        button.AddContent(7, label);
        button.CloseElement();
        RenderIcon(button, 8, "chevron-down", 14);
    };

    private static void RenderSwatch(RenderTreeBuilder builder, int sequence, string gradient)
    {
        builder.OpenElement(sequence, "span");
        builder.AddAttribute(sequence + 1, "class", "compare-palette-swatch");
        builder.AddAttribute(sequence + 2, "style", "background: " + gradient);
        builder.AddAttribute(sequence + 3, CssScope);
        builder.CloseElement();
    }

    private void RenderListButton(RenderTreeBuilder builder, int sequence, Func<Task> onClick, string label)
    {
        builder.OpenElement(sequence, "button");
        builder.AddAttribute(sequence + 1, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddAttribute(sequence + 2, CssScope);
        builder.AddContent(sequence + 3, label);
        builder.CloseElement();
    }

    /// <summary>
    /// Every item shares sequence 0 because the loop emits the same frame shape each time; the
    /// foreach variable is fresh each iteration, so each lambda captures its own measurement.
    /// </summary>
    private RenderFragment MeasurementItems(Func<CompactMeasurement, Task> select) => items =>
    {
        foreach (var measurement in Measurements)
        {
            RenderListButton(items, 0, () => select(measurement), MeasurementPickerLabel(measurement));
        }
    };

    /// <summary>
    /// Tabs are listed before heightmaps, and the two loops use different sequence bases so their
    /// buttons are not mixed up.
    /// </summary>
    private void RenderSourceItems(RenderTreeBuilder items)
    {
        foreach (var tabType in CommonTabTypes)
        {
            RenderListButton(items, 0, () => SelectTabType(tabType), TabLabel(tabType));
        }
        foreach (var heightmap in CommonHeightmaps)
        {
            RenderListButton(items, 10, () => SelectHeightmap(heightmap), L[heightmap.TabLabel].Value);
        }
    }

    private void RenderImageItems(RenderTreeBuilder items)
    {
        for (var i = 0; i < ImageCount; i++)
        {
            // The for-loop variable is shared across iterations; copying it makes each button
            // select its own index instead of the final value of i.
            var index = i;
            RenderListButton(items, 0, () => SelectImageIndex(index), ImageLabel(index));
        }
    }

    private void RenderPaletteItems(RenderTreeBuilder items)
    {
        // Each palette button shows a horizontal gradient swatch beside the palette name.
        foreach (var palette in HeightmapPalettes.All)
        {
            items.OpenElement(0, "button");
            items.AddAttribute(1, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectComparePalette(palette)));
            items.AddAttribute(2, CssScope);
            RenderSwatch(items, 3, HeightmapPalettes.ToCssGradient(palette, "to right"));
            items.AddContent(7, PaletteLabel(palette));
            items.CloseElement();
        }
    }

    private void RenderModeParameters(RenderTreeBuilder builder)
    {
        // Which controls appear depends on the mode: an opacity slider for Blend, a threshold for
        // DiffMask, a tile size for Checkerboard; heightmaps add display options and the slice
        // toggle.
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "mode-parameters");
        builder.AddAttribute(42, CssScope);

        if (SelectedMode == CompareImagesMode.Blend)
        {
            RenderBlendParameter(builder, 43);
        }
        if (SelectedMode == CompareImagesMode.DiffMask)
        {
            // Range inputs report on onchange, so the threshold only updates when the slider is
            // released.
            RenderRangeParameter(builder, 44, L["Threshold"].Value, "1", "128", "1", Threshold, OnThresholdInput, Threshold.ToString());
        }
        if (SelectedMode == CompareImagesMode.Checkerboard)
        {
            RenderRangeParameter(builder, 45, L["Tile size"].Value, "16", "256", "8", TileSize, OnTileSizeInput, $"{TileSize} px");
        }
        if (SelectedHeightmap is not null)
        {
            RenderDisplayOptions(builder, 46, SelectedHeightmap);

            builder.OpenElement(47, "button");
            builder.AddAttribute(48, "class", "nav icon");
            builder.AddAttribute(49, "title", L["Toggle profile slice orientation"].Value);
            builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleProfileOrientation));
            builder.AddAttribute(51, CssScope);
            RenderIcon(builder, 52, ProfileHorizontal ? "unfold-vertical" : "unfold-horizontal", 16);
            builder.CloseElement();

            // The structure tools are offered only where the metric supports structure analysis.
            if (SupportsStructure)
            {
                builder.OpenComponent<ProfileToolsMenu>(55);
                builder.AddComponentParameter(56, "StructureOverlay", StructureOverlay);
                builder.AddComponentParameter(57, "StructureOverlayChanged", EventCallback.Factory.Create<bool>(this, SetStructureOverlay));
                builder.CloseComponent();
            }
        }
        // Stats exist only after ImageCompare has reported them for the current images and mode.
        if (Stats is not null)
        {
            RenderStats(builder, 60, Stats);
        }

        builder.CloseElement();
    }

    private void RenderBlendParameter(RenderTreeBuilder builder, int sequence)
    {
        // The blend slider uses oninput, unlike the other sliders, so the opacity follows the
        // thumb while dragging.
        builder.OpenElement(sequence, "label");
        builder.AddAttribute(1, "class", "parameter blend-parameter");
        builder.AddAttribute(2, "title", L["{0} % of B over A", Opacity].Value);
        builder.AddAttribute(3, CssScope);
        builder.AddContent(4, L["Blend"].Value);
        RenderBlendEnd(builder, 5, "A", MeasurementA!);
        builder.OpenElement(10, "input");
        builder.AddAttribute(11, "type", "range");
        builder.AddAttribute(12, "min", "0");
        builder.AddAttribute(13, "max", "100");
        builder.AddAttribute(14, "step", "1");
        builder.AddAttribute(15, "value", Opacity);
        builder.AddAttribute(16, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnOpacityInput));
        builder.AddAttribute(17, CssScope);
        builder.CloseElement();
        RenderBlendEnd(builder, 20, "B", MeasurementB!);
        builder.CloseElement();
    }

    private static void RenderBlendEnd(RenderTreeBuilder builder, int sequence, string side, CompactMeasurement measurement)
    {
        // Both the tooltip and the visible text name the side and the measurement.
        var label = MeasurementPickerLabel(measurement);
        builder.OpenElement(sequence, "span");
        builder.AddAttribute(sequence + 1, "class", "blend-end");
        builder.AddAttribute(sequence + 2, "title", $"{side} — {label}");
        builder.AddAttribute(sequence + 3, CssScope);
        builder.AddContent(sequence + 4, $"{side} · {label}");
        builder.CloseElement();
    }

    private void RenderRangeParameter(RenderTreeBuilder builder, int sequence, string label, string min, string max, string step,
        int value, Action<ChangeEventArgs> onChange, string display)
    {
        builder.OpenElement(sequence, "label");
        builder.AddAttribute(1, "class", "parameter");
        builder.AddAttribute(2, CssScope);
        builder.AddContent(3, label);
        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "type", "range");
        builder.AddAttribute(6, "min", min);
        builder.AddAttribute(7, "max", max);
        builder.AddAttribute(8, "step", step);
        builder.AddAttribute(9, "value", value);
        // onchange fires when the slider is released, not during dragging, so overlay parameters
        // update once per change.
        builder.AddAttribute(10, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, onChange));
        builder.AddAttribute(11, CssScope);
        builder.CloseElement();
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "parameter-value");
        builder.AddAttribute(14, CssScope);
        builder.AddContent(15, display);
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderDisplayOptions(RenderTreeBuilder builder, int sequence, HeightmapMetricDescriptor heightmap)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(1, "class", "display-options");
        builder.AddAttribute(2, CssScope);
        RenderMenu(builder, 3,
            PickerButton(PaletteLabel(ComparePalette), HeightmapPalettes.ToCssGradient(ComparePalette, "to right")),
            RenderPaletteItems);

        // HDR metrics get only the palette menu; band, cutoff and shared scale apply to height
        // metrics only.
        if (!heightmap.UseHdr)
        {
            builder.OpenComponent<TopographyBandPicker>(10);
            builder.AddComponentParameter(11, "Band", CompareBand);
            builder.AddComponentParameter(12, "BandChanged", EventCallback.Factory.Create<TopographyBand>(this, SelectCompareBand));
            builder.AddComponentParameter(13, "CutoffMm", CompareCutoffMm);
            builder.AddComponentParameter(14, "CutoffChanged", EventCallback.Factory.Create<double>(this, SelectCompareCutoff));
            builder.CloseComponent();

            // A pinned range disables the shared-scale checkbox and shows it checked, because both
            // images then use the pinned range anyway.
            var pinned = PinnedScale is not null;
            builder.OpenElement(20, "label");
            builder.AddAttribute(21, "class", "shared-scale-toggle " + (pinned ? "disabled" : ""));
            builder.AddAttribute(22, "title", pinned
                ? L["A fixed range is pinned for this metric"].Value
                : L["Same brightness means same height across both measurements"].Value);
            builder.AddAttribute(23, CssScope);
            builder.OpenElement(24, "input");
            builder.AddAttribute(25, "type", "checkbox");
            builder.AddAttribute(26, "checked", SharedScale || pinned);
            builder.AddAttribute(27, "disabled", pinned);
            builder.AddAttribute(28, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleSharedScale));
            builder.AddAttribute(29, CssScope);
            builder.CloseElement();
            builder.OpenElement(30, "span");
            builder.AddAttribute(31, CssScope);
            builder.AddContent(32, L["Shared height scale"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderStats(RenderTreeBuilder builder, int sequence, ImageCompareStats stats)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(1, "class", "diff-stats");
        builder.AddAttribute(2, CssScope);
        // Percent and mean are shown with up to two decimals in the current culture; the max is
        // rounded to a whole number.
        RenderStat(builder, 10, L["Share of pixels whose difference exceeds the threshold"].Value, L["Different pixels"].Value,
            stats.DifferentPixelsPercent.ToString("0.##") + "%");
        RenderStat(builder, 20, L["Average luminance difference (0-255)"].Value, L["Mean"].Value,
            stats.MeanDifference.ToString("0.##"));
        RenderStat(builder, 30, L["Largest luminance difference (0-255)"].Value, L["Max"].Value,
            stats.MaxDifference.ToString("0"));
        builder.CloseElement();
    }

    private static void RenderStat(RenderTreeBuilder builder, int sequence, string title, string label, string value)
    {
        // Takes the sequences from base to base+7.
        builder.OpenElement(sequence, "span");
        builder.AddAttribute(sequence + 1, "title", title);
        builder.AddAttribute(sequence + 2, CssScope);
        builder.AddContent(sequence + 3, label);
        builder.AddContent(sequence + 4, ": ");
        builder.OpenElement(sequence + 5, "strong");
        builder.AddAttribute(sequence + 6, CssScope);
        builder.AddContent(sequence + 7, value);
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderStage(RenderTreeBuilder builder)
    {
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "stage-row");
        builder.AddAttribute(52, CssScope);

        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "stage");
        builder.AddAttribute(55, CssScope);
        // The captured reference is what OnAfterRenderAsync registers with the drag module.
        builder.AddElementReferenceCapture(56, value => _stageRef = value);
        // A spinner is shown until both URLs are set, which also covers missing images and failed
        // or cancelled loads.
        if (ImageAUrl is null || ImageBUrl is null)
        {
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "stage-loading");
            builder.AddAttribute(59, CssScope);
            builder.OpenComponent<Spinner>(60);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (SelectedMode == CompareImagesMode.SideBySide)
        {
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "side-by-side-images");
            builder.AddAttribute(63, CssScope);
            RenderFigure(builder, 64, "A", ImageAUrl, "cut-a", MeasurementA!);
            RenderFigure(builder, 80, "B", ImageBUrl, "cut-b", MeasurementB!);
            builder.CloseElement();
        }
        else
        {
            RenderImageCompare(builder, 100);
        }
        builder.CloseElement();

        // The legend appears only for a heightmap with a known range and both images loaded.
        if (CompareScale is { } scale && SelectedHeightmap is { } heightmap && ImageAUrl is not null && ImageBUrl is not null)
        {
            RenderColorScale(builder, 120, scale, heightmap);
        }

        builder.CloseElement();
    }

    private void RenderFigure(RenderTreeBuilder builder, int sequence, string side, string url, string cutClass, CompactMeasurement measurement)
    {
        var hasHeightmap = SelectedHeightmap is not null;
        builder.OpenElement(sequence, "figure");
        builder.AddAttribute(sequence + 1, CssScope);
        builder.OpenElement(sequence + 2, "div");
        // Only heightmap figures are marked draggable, and data-horizontal tells the drag script
        // which axis to track.
        builder.AddAttribute(sequence + 3, "class", "compare-image-host " + (hasHeightmap ? "draggable" : ""));
        builder.AddAttribute(sequence + 4, "data-horizontal", ProfileHorizontal ? "1" : "0");
        builder.AddAttribute(sequence + 5, CssScope);
        builder.OpenElement(sequence + 6, "img");
        builder.AddAttribute(sequence + 7, "src", url);
        builder.AddAttribute(sequence + 8, "alt", side);
        builder.AddAttribute(sequence + 9, CssScope);
        builder.CloseElement();
        if (hasHeightmap)
        {
            builder.OpenElement(sequence + 10, "div");
            // The cut line's orientation class follows the slice direction, and its offset comes
            // from CutLineStyle.
            builder.AddAttribute(sequence + 11, "class", (ProfileHorizontal ? "profile-cut-h" : "profile-cut-v") + " " + cutClass);
            builder.AddAttribute(sequence + 12, "style", CutLineStyle);
            builder.AddAttribute(sequence + 13, CssScope);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenElement(sequence + 14, "figcaption");
        builder.AddAttribute(sequence + 15, CssScope);
        builder.AddContent(sequence + 16, $"{side} — {MeasurementPickerLabel(measurement)}");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderImageCompare(RenderTreeBuilder builder, int sequence)
    {
        var hasHeightmap = SelectedHeightmap is not null;
        // The guide line is passed only for heightmaps, where it marks the profile slice.
        double? guidePosition = hasHeightmap ? ProfilePosition : null;
        builder.OpenComponent<ImageCompare>(sequence);
        builder.AddComponentParameter(1, "ImageAUrl", ImageAUrl);
        builder.AddComponentParameter(2, "ImageBUrl", ImageBUrl);
        builder.AddComponentParameter(3, "Mode", OverlayMode);
        builder.AddComponentParameter(4, "Threshold", Threshold);
        builder.AddComponentParameter(5, "Opacity", Opacity);
        builder.AddComponentParameter(6, "TileSize", TileSize);
        builder.AddComponentParameter(7, "WipeHorizontal", hasHeightmap && ProfileHorizontal);
        // In heightmap mode the wipe divider doubles as the profile cut, sharing its position,
        // orientation and red colour; for image tabs it is a white vertical divider at the centre.
        builder.AddComponentParameter(8, "WipePosition", hasHeightmap ? ProfilePosition : 0.5);
        builder.AddComponentParameter(9, "WipePositionChanged", EventCallback.Factory.Create<double>(this, OnWipeMoved));
        builder.AddComponentParameter(10, "WipeLineColor", hasHeightmap ? CutLineColor : "#ffffff");
        builder.AddComponentParameter(11, "GuidePosition", guidePosition);
        builder.AddComponentParameter(12, "GuideHorizontal", ProfileHorizontal);
        // Reported stats are stored, and the mode parameters then show them.
        builder.AddComponentParameter(13, "StatsChanged", EventCallback.Factory.Create<ImageCompareStats>(this, stats => Stats = stats));
        builder.CloseComponent();
    }

    private void RenderColorScale(RenderTreeBuilder builder, int sequence, HeightmapScale scale, HeightmapMetricDescriptor heightmap)
    {
        builder.OpenComponent<ColorScaleBar>(sequence);
        builder.AddComponentParameter(1, "Class", "compare-legend");
        builder.AddComponentParameter(2, "Gradient", HeightmapPalettes.ToCssGradient(ComparePalette, "to top"));
        builder.AddComponentParameter(3, "Min", scale.Min);
        builder.AddComponentParameter(4, "Max", scale.Max);
        // The legend asks the scale for seven tick values.
        builder.AddComponentParameter(5, "Ticks", scale.Ticks(7));
        builder.AddComponentParameter(6, "Unit", L[heightmap.ValueAxisLabel].Value);
        builder.AddComponentParameter(7, "IsFixed", scale.IsFixed);
        builder.AddComponentParameter(8, "PinTitle", scale.IsFixed
            ? L["Automatic range"].Value
            : L["Keep this range for all measurements"].Value);
        builder.AddComponentParameter(9, "ResetTitle", L["Automatic range"].Value);
        builder.AddComponentParameter(10, "EditTitle", L["Click the top or bottom value to set a fixed range"].Value);
        // Editing the legend's range pins it through the scale service, and reset clears the pin.
        builder.AddComponentParameter(11, "RangeChanged", EventCallback.Factory.Create<(double, double)>(this, PinCompareScale));
        builder.AddComponentParameter(12, "ResetRequested", EventCallback.Factory.Create(this, ResetCompareScale));
        builder.CloseComponent();
    }

    private void RenderProfileCharts(RenderTreeBuilder builder, HeightmapMetricDescriptor heightmap)
    {
        var labelA = $"A — {MeasurementPickerLabel(MeasurementA!)}";
        var labelB = $"B — {MeasurementPickerLabel(MeasurementB!)}";
        var valueAxis = L[heightmap.ValueAxisLabel].Value;
        // HDR profiles start their value axis at 0, and a pinned range fixes the axis so the
        // charts match the colour legend.
        double? yAxisMin = heightmap.UseHdr ? 0 : null;
        (double, double)? yAxisRange = PinnedScale is null ? null : (PinnedScale.Min, PinnedScale.Max);

        builder.OpenComponent<CompareProfileChart>(200);
        builder.AddComponentParameter(201, "ProfileA", ProfileA);
        builder.AddComponentParameter(202, "ProfileB", ProfileB);
        builder.AddComponentParameter(203, "LabelA", labelA);
        builder.AddComponentParameter(204, "LabelB", labelB);
        builder.AddComponentParameter(205, "StructureA", StructureA);
        builder.AddComponentParameter(206, "StructureB", StructureB);
        builder.AddComponentParameter(207, "XAxisName", L["Distance [mm]"].Value);
        builder.AddComponentParameter(208, "YAxisName", valueAxis);
        builder.AddComponentParameter(209, "YAxisMax", heightmap.UseHdr ? 100d : 0d);
        builder.AddComponentParameter(210, "YAxisMin", yAxisMin);
        builder.AddComponentParameter(211, "YAxisRange", yAxisRange);
        builder.CloseComponent();

        builder.OpenComponent<ProfileParametersStrip>(220);
        builder.AddComponentParameter(221, "ParametersA", ProfileParametersA);
        builder.AddComponentParameter(222, "ParametersB", ProfileParametersB);
        builder.AddComponentParameter(223, "LabelA", labelA);
        builder.AddComponentParameter(224, "LabelB", labelB);
        builder.AddComponentParameter(225, "ValueAxisLabel", valueAxis);
        builder.CloseComponent();

        // The structure strip needs structures on both sides, so it is hidden when the overlay is
        // off or unsupported.
        if (StructureA is not null && StructureB is not null)
        {
            builder.OpenComponent<ProfileStructureStrip>(230);
            builder.AddComponentParameter(231, "Structure", StructureA);
            builder.AddComponentParameter(232, "StructureB", StructureB);
            builder.AddComponentParameter(233, "LabelA", labelA);
            builder.AddComponentParameter(234, "LabelB", labelB);
            builder.CloseComponent();
        }

        // The Abbott-Firestone chart appears only when both analyses produced a non-empty curve.
        if (AbbottA?.Curve is { Count: > 0 } && AbbottB?.Curve is { Count: > 0 })
        {
            builder.OpenComponent<AbbottFirestoneChart>(240);
            builder.AddComponentParameter(241, "CurveA", AbbottA.Curve);
            builder.AddComponentParameter(242, "CurveB", AbbottB.Curve);
            builder.AddComponentParameter(243, "LabelA", labelA);
            builder.AddComponentParameter(244, "LabelB", labelB);
            builder.AddComponentParameter(245, "XAxisName", L["Material ratio [%]"].Value);
            builder.AddComponentParameter(246, "YAxisName", valueAxis);
            builder.AddComponentParameter(247, "Height", "300");
            builder.CloseComponent();
        }
    }
}
