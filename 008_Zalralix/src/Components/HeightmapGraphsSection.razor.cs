using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CorUI;
using CorUI.Controls;
using CorUI.Services.Alert;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Zalralix;
using Zalralix.Services;
using Zalralix.Services.Gloss;
using static Jalsavo.SolneLia.Business.TopographyCalculations;
using Vizor.ECharts;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Components;

/// <summary>
/// IAsyncDisposable is implemented so DisposeAsync can detach the scale-service handler and the JS
/// drag handlers and release the interop references when the component leaves the page.
/// </summary>
public class HeightmapGraphsSection : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// TwoD shows the image with the profile chart, ThreeD shows only the 3D surface, Both shows
    /// the image next to a 3D surface with the profile cut drawn on it, and Analysis shows the
    /// image next to the Abbott and spatial parameters.
    /// </summary>
    private enum HeightmapView { TwoD, ThreeD, Both, Analysis }

    /// <summary>
    /// Captured from the image host div, which only exists while the 2D pane is rendered; the JS
    /// module receives it as the element to attach handlers to and to detach them from.
    /// </summary>
    private ElementReference _hostRef;
    /// <summary>
    /// Imported lazily by GetJsModuleAsync on first use and disposed in DisposeAsync.
    /// </summary>
    private IJSObjectReference? _jsModule;
    /// <summary>
    /// One reference is shared by the cursor and free-line registrations, so JS calls reach this
    /// instance whichever handler is bound; it is created on first registration.
    /// </summary>
    private DotNetObjectReference<HeightmapGraphsSection>? _objRef;
    /// <summary>
    /// Set once the measurement has been bound; until then BuildRenderTree draws nothing past the
    /// spinner, and RefreshSnapshot returns without calling the graph service.
    /// </summary>
    private bool _hasPlot;
    private HeightmapView _view;
    /// <summary>
    /// True while the JS cursor handler is bound to the host; cleared when the 2D pane disappears
    /// so the handler is bound again once a new host element is rendered.
    /// </summary>
    private bool _pointerRegistered;
    /// <summary>
    /// True makes the profile run along a row (cursor line drawn horizontally), false makes it run
    /// along a column.
    /// </summary>
    private bool _horizontalSlice;
    private bool _freeMode;
    /// <summary>
    /// Free-line endpoints in grid cells, column then row, kept within 0..cols-1 and 0..rows-1 by
    /// every setter.
    /// </summary>
    private int _freeAx, _freeAy, _freeBx, _freeBy;
    /// <summary>
    /// Tracks the JS free-line handler the same way _pointerRegistered tracks the cursor handler;
    /// at most one of the two is left bound by EnsurePointerRegistration.
    /// </summary>
    private bool _freeRegistered;
    /// <summary>
    /// Cursor cell in grid coordinates; the vertical profile uses the column, the horizontal one
    /// uses the row.
    /// </summary>
    private int _indicatorX, _indicatorY;
    /// <summary>
    /// Identifier of the measurement whose state is loaded; when the parameter carries a different
    /// identifier, the next render rebinds and clears all cached results.
    /// </summary>
    private string? _boundMeasurementId;
    /// <summary>
    /// Last result of the graph service; the optical branch of ProfileView reads its profile axis
    /// maximum from here.
    /// </summary>
    private HeightmapGraphSnapshot? _snapshot;
    private ProfileParameterSet? _profileParameters;
    private IReadOnlyList<GraphCoord>? _profileLine;
    /// <summary>
    /// Only filled while StructureActive holds; it is set to null whenever the structure overlay is
    /// off or not visible.
    /// </summary>
    private ProfileStructure? _structure;
    private bool _structureOverlay;
    /// <summary>
    /// Null means not computed for the current band and cutoff; the analysis pane shows a spinner
    /// until ComputeAbbottAsync stores a result.
    /// </summary>
    private AbbottAnalysis? _abbott;
    /// <summary>
    /// Computed from the unfiltered plot, so it is kept across band changes and cleared only when
    /// another measurement is bound.
    /// </summary>
    private SpatialParameters? _spatial;
    private TopographyBand _band;
    /// <summary>
    /// Pinned colour range for this metric and the current band, read from the scale service; null
    /// means the automatic range is used.
    /// </summary>
    private HeightmapScale? _fixedScale;
    /// <summary>
    /// Automatic range of the unfiltered plot, computed once per bound measurement.
    /// </summary>
    private HeightmapScale? _autoScaleOriginal;
    private bool _scaleSubscribed;
    /// <summary>
    /// URL of the last published snapshot image; while null the 2D pane shows the fallback text
    /// instead of an image.
    /// </summary>
    private string? _cachedImageUrl;

    /// <summary>
    /// Start at 1 so the percentage and viewBox arithmetic never divides by zero before a plot is
    /// bound; _hdrIndex 1 is the x1.0 amplification.
    /// </summary>
    private int _cols = 1, _rows = 1, _hdrIndex = 1;
    /// <summary>
    /// Replaced by the stored preference or the descriptor's default when preferences are restored.
    /// </summary>
    private Zalralix.Services.Gloss.HeightmapPalette _palette = Zalralix.Services.Gloss.HeightmapPalette.Rainbow;

    /// <summary>Cutoff wavelength between the roughness and waviness bands, in mm.</summary>
    private double _cutoffMm = 2.5;

    /// <summary>Band surfaces already computed, rebuilt only with the cutoff.</summary>
    private readonly Dictionary<(TopographyBand Band, double Cutoff), GlossPlot3DData> _bandPlots = new();
    /// <summary>
    /// Images also depend on the palette and the colour range, so both are part of the key; a value
    /// can be null when no PNG was produced, which leaves BandImageUrl null and the snapshot image
    /// in place.
    /// </summary>
    private readonly Dictionary<(TopographyBand Band, double Cutoff, Zalralix.Services.Gloss.HeightmapPalette Palette, string Scale), string> _bandUrls = new();
    /// <summary>
    /// Filled by GetBandPlot together with _bandPlots, so a band has no automatic range (and no
    /// legend) until its plot is built.
    /// </summary>
    private readonly Dictionary<(TopographyBand Band, double Cutoff), Zalralix.Services.Gloss.HeightmapScale> _bandAutoScales = new();

    /// <summary>
    /// Replaced in OnParametersSet only when the measurement identifier changes.
    /// </summary>
    private List<OverlayOption> _overlays = new();
    /// <summary>
    /// Source ids of overlays currently drawn over the 2D image; cleared with each new overlay
    /// list.
    /// </summary>
    private readonly HashSet<string> _overlayActive = new();
    /// <summary>
    /// Opacity per source id, shared with ImageOverlayMenu which edits it in place; a missing entry
    /// means fully opaque.
    /// </summary>
    private readonly Dictionary<string, double> _overlayOpacity = new();

    /// <summary>
    /// Starts true so the first render shows only the spinner; the binding in OnAfterRenderAsync
    /// clears it through InvokeAsync.
    /// </summary>
    private bool Loading { get; set; } = true;

    [Parameter, EditorRequired]
    public CompactMeasurement Measurement { get; set; } = default!;

    [Parameter, EditorRequired]
    public GlossPlot3DData Plot { get; set; } = default!;

    [Parameter, EditorRequired]
    public HeightmapMetricDescriptor Descriptor { get; set; } = default!;

    [Parameter]
    public bool Enlarged { get; set; }

    /// <summary>
    /// Applied only when a new measurement is bound, so it places the cursor and mode once rather
    /// than on every parameter update.
    /// </summary>
    [Parameter]
    public HeightmapCursor? InitialCursor { get; set; }

    [Parameter]
    public EventCallback OnClose { get; set; }

    [Inject] private IStringLocalizer<Global> L { get; set; } = default!;
    [Inject] private IJSRuntime Js { get; set; } = default!;
    [Inject] private IAlertService AlertService { get; set; } = default!;
    [Inject] private ITopographyExportService TopographyExport { get; set; } = default!;
    [Inject] private IMeasurementService MeasurementService { get; set; } = default!;
    [Inject] private IViewPreferencesService Preferences { get; set; } = default!;
    [Inject] private IHeightmapScaleService ScaleService { get; set; } = default!;
    [Inject] private IMediaUrlService MediaUrls { get; set; } = default!;
    [Inject] private IGraphService GraphService { get; set; } = default!;

    /// <summary>
    /// Builds the tree by hand with fixed sequence numbers per call site so the renderer can diff
    /// it; order is spinner while loading, nothing without a plot, then the toolbar, the left pane
    /// (3D surface or image) and the right pane chosen by the view.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Loading)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "loading-container");
            builder.OpenComponent<Spinner>(3);
            builder.AddComponentParameter(4, nameof(Spinner.Size), Spinner.SpinnerSize.Large);
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        // A bound plot is required; before binding there is nothing to draw beyond the spinner
        // branch above.
        if (!_hasPlot) return;

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "heightmap-section");

        // Toolbar
        builder.OpenElement(8, "div");
        // Holds the view buttons, palette menu and band picker for every view, then the 2D-only
        // tools, then the close button when enlarged.
        builder.AddAttribute(9, "class", "heightmap-toolbar");

        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "class", "icon heightmap-hdr-btn " + (_view == HeightmapView.TwoD ? "active" : ""));
        // SetView is a no-op when the view does not change, so clicking the active button does
        // nothing.
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetView(HeightmapView.TwoD)));
        builder.AddContent(16, "2D");
        builder.CloseElement();

        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "type", "button");
        builder.AddAttribute(20, "class", "icon heightmap-hdr-btn " + (_view == HeightmapView.ThreeD ? "active" : ""));
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetView(HeightmapView.ThreeD)));
        builder.AddContent(23, "3D");
        builder.CloseElement();

        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "type", "button");
        builder.AddAttribute(27, "class", "icon heightmap-hdr-btn " + (_view == HeightmapView.Both ? "active" : ""));
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetView(HeightmapView.Both)));
        builder.AddContent(30, L["Both"].Value);
        builder.CloseElement();

        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "type", "button");
        builder.AddAttribute(34, "class", "icon heightmap-hdr-btn heightmap-view-btn " + (_view == HeightmapView.Analysis ? "active" : ""));
        builder.AddAttribute(35, "title", L["Topography analysis"].Value);
        builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetView(HeightmapView.Analysis)));
        builder.OpenComponent<LucideIcon>(38);
        builder.AddComponentParameter(39, nameof(LucideIcon.Name), "chart-area");
        builder.AddComponentParameter(40, nameof(LucideIcon.Size), 16);
        builder.CloseComponent();
        builder.CloseElement();

        // The menu button shows the active palette as a swatch, and the list offers every palette
        // with its own swatch and label.
        builder.OpenComponent<Menu>(42);
        builder.AddComponentParameter(43, nameof(Menu.IconButton), true);
        builder.AddComponentParameter(44, nameof(Menu.MenuButton), (RenderFragment)(button =>
        {
            button.OpenElement(45, "span");
            button.AddAttribute(46, "class", "heightmap-palette-btn");
            button.AddAttribute(47, "title", L["Color palette"].Value);
            button.OpenElement(49, "span");
            button.AddAttribute(50, "class", "heightmap-palette-swatch");
            button.AddAttribute(51, "style", "background: " + HeightmapPalettes.ToCssGradient(_palette, "to right"));
            button.CloseElement();
            button.CloseElement();
        }));
        builder.AddComponentParameter(53, nameof(Menu.MenuContent), (RenderFragment)(content =>
        {
            content.OpenElement(54, "div");
            content.AddAttribute(55, "class", "heightmap-palette-list");
            foreach (var palette in HeightmapPalettes.All)
            {
                content.OpenElement(57, "button");
                content.AddAttribute(58, "type", "button");
                content.AddAttribute(59, "class", "heightmap-palette-option " + (_palette == palette ? "active" : ""));
                // Each foreach iteration has its own palette variable, so every button's lambda
                // sets the palette it was drawn for.
                content.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPalette(palette)));
                content.OpenElement(62, "span");
                content.AddAttribute(63, "class", "heightmap-palette-swatch");
                content.AddAttribute(64, "style", "background: " + HeightmapPalettes.ToCssGradient(palette, "to right"));
                content.CloseElement();
                content.OpenElement(67, "span");
                content.AddContent(69, PaletteLabel(palette));
                content.CloseElement();
                content.CloseElement();
            }
            content.CloseElement();
        }));
        builder.CloseComponent();

        // The picker reports band and cutoff separately; each goes through SetBand or SetCutoff,
        // which persist the choice and recompute the dependent data.
        builder.OpenComponent<TopographyBandPicker>(71);
        builder.AddComponentParameter(72, nameof(TopographyBandPicker.Band), _band);
        builder.AddComponentParameter(73, nameof(TopographyBandPicker.BandChanged),
            EventCallback.Factory.Create<TopographyBand>(this, SetBand));
        builder.AddComponentParameter(74, nameof(TopographyBandPicker.CutoffMm), _cutoffMm);
        builder.AddComponentParameter(75, nameof(TopographyBandPicker.CutoffChanged),
            EventCallback.Factory.Create<double>(this, SetCutoff));
        builder.CloseComponent();

        // Overlays, enlargement, export, amplification and profile-mode tools act on the 2D image,
        // so they only appear when the image is on screen.
        if (Show2D)
        {
            if (_overlays.Count > 0)
            {
                builder.OpenComponent<ImageOverlayMenu>(76);
                builder.AddComponentParameter(77, nameof(ImageOverlayMenu.Overlays), _overlays);
                builder.AddComponentParameter(78, nameof(ImageOverlayMenu.Active), _overlayActive);
                builder.AddComponentParameter(79, nameof(ImageOverlayMenu.Opacity), _overlayOpacity);
                builder.AddComponentParameter(80, nameof(ImageOverlayMenu.OnChanged),
                    EventCallback.Factory.Create(this, StateHasChanged));
                builder.CloseComponent();
            }

            // Inside the enlarged dialog this button is replaced by the close button further down.
            if (!Enlarged)
            {
                builder.OpenElement(81, "button");
                builder.AddAttribute(82, "type", "button");
                builder.AddAttribute(83, "class", "icon");
                builder.AddAttribute(84, "title", L["Enlarge"].Value);
                builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenEnlarged));
                builder.OpenComponent<LucideIcon>(87);
                builder.AddComponentParameter(88, nameof(LucideIcon.Name), "maximize-2");
                builder.CloseComponent();
                builder.CloseElement();
            }

            // Export needs the export service and a metric whose unit converts to metres; the
            // optical parameter never qualifies.
            if (CanExportX3p)
            {
                builder.OpenElement(89, "button");
                builder.AddAttribute(90, "type", "button");
                builder.AddAttribute(91, "class", "icon");
                builder.AddAttribute(92, "title", L["Export as X3P (ISO 25178-72)"].Value);
                builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportX3p));
                builder.OpenComponent<LucideIcon>(95);
                builder.AddComponentParameter(96, nameof(LucideIcon.Name), "download");
                builder.CloseComponent();
                builder.CloseElement();
            }

            // The three amplification buttons map indices 0, 1 and 2 to the factors 0.1, 1 and 10
            // in HdrModifier and appear only for the optical parameter.
            if (Descriptor.UseHdr)
            {
                builder.OpenElement(97, "button");
                builder.AddAttribute(98, "type", "button");
                builder.AddAttribute(99, "class", "icon heightmap-hdr-btn " + HdrClass(0));
                builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetHdr(0)));
                builder.AddContent(102, "x0.1");
                builder.CloseElement();

                builder.OpenElement(104, "button");
                builder.AddAttribute(105, "type", "button");
                builder.AddAttribute(106, "class", "icon heightmap-hdr-btn " + HdrClass(1));
                builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetHdr(1)));
                builder.AddContent(109, "x1.0");
                builder.CloseElement();

                builder.OpenElement(111, "button");
                builder.AddAttribute(112, "type", "button");
                builder.AddAttribute(113, "class", "icon heightmap-hdr-btn " + HdrClass(2));
                builder.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetHdr(2)));
                builder.AddContent(116, "x10.0");
                builder.CloseElement();
            }

            builder.OpenElement(117, "button");
            builder.AddAttribute(118, "type", "button");
            // Vertical is active only when neither free mode nor horizontal slicing is on.
            builder.AddAttribute(119, "class", "icon heightmap-hdr-btn " + (!_freeMode && !_horizontalSlice ? "active" : ""));
            builder.AddAttribute(120, "title", L["Vertical profile"].Value);
            builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetProfileMode(false, false)));
            builder.OpenComponent<LucideIcon>(123);
            builder.AddComponentParameter(124, nameof(LucideIcon.Name), "unfold-horizontal");
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(126, "button");
            builder.AddAttribute(127, "type", "button");
            builder.AddAttribute(128, "class", "icon heightmap-hdr-btn " + (!_freeMode && _horizontalSlice ? "active" : ""));
            builder.AddAttribute(129, "title", L["Horizontal profile"].Value);
            builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetProfileMode(true, false)));
            builder.OpenComponent<LucideIcon>(132);
            builder.AddComponentParameter(133, nameof(LucideIcon.Name), "unfold-vertical");
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(135, "button");
            builder.AddAttribute(136, "type", "button");
            builder.AddAttribute(137, "class", "icon heightmap-hdr-btn " + (_freeMode ? "active" : ""));
            builder.AddAttribute(138, "title", L["Free profile line"].Value);
            // Passes the current orientation through unchanged, so switching to free mode keeps
            // whether the last straight profile was horizontal or vertical.
            builder.AddAttribute(139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetProfileMode(_horizontalSlice, true)));
            builder.OpenComponent<LucideIcon>(141);
            builder.AddComponentParameter(142, nameof(LucideIcon.Name), "spline");
            builder.CloseComponent();
            builder.CloseElement();

            // Offered only for measured heights on the plain 2D view, the same conditions
            // StructureActive checks.
            if (SupportsStructure && _view == HeightmapView.TwoD)
            {
                builder.OpenComponent<ProfileToolsMenu>(143);
                builder.AddComponentParameter(144, nameof(ProfileToolsMenu.StructureOverlay), _structureOverlay);
                builder.AddComponentParameter(145, nameof(ProfileToolsMenu.StructureOverlayChanged),
                    EventCallback.Factory.Create<bool>(this, SetStructureOverlay));
                builder.CloseComponent();
            }
        }

        if (Enlarged)
        {
            // The spacer pushes the close button to the far end of the toolbar.
            builder.AddMarkupContent(146, "<span class=\"heightmap-toolbar-spacer\"></span>");
            builder.OpenElement(147, "button");
            builder.AddAttribute(148, "type", "button");
            builder.AddAttribute(149, "class", "icon");
            builder.AddAttribute(150, "title", L["Close"].Value);
            // The close button hands the click straight to the parent's OnClose callback.
            builder.AddAttribute(151, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
            builder.OpenComponent<LucideIcon>(153);
            builder.AddComponentParameter(154, nameof(LucideIcon.Name), "x");
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();

        // Panes
        builder.OpenElement(156, "div");
        // In Both the extra class lays out two panes; otherwise the same container holds the left
        // pane and the right pane chosen below.
        builder.AddAttribute(157, "class", "heightmap-split " + (_view == HeightmapView.Both ? "heightmap-split-both" : ""));

        builder.OpenElement(159, "div");
        // ThreeD puts the surface in the left pane; every other view puts the 2D image there.
        builder.AddAttribute(160, "class", "heightmap-pane heightmap-pane-left " + (_view == HeightmapView.ThreeD ? "heightmap-pane-3d" : ""));
        if (_view == HeightmapView.ThreeD)
        {
            builder.OpenComponent<Heightmap3DView>(162);
            // SurfacePlot falls back to the unfiltered plot until the selected band's plot has
            // been built.
            builder.AddComponentParameter(163, nameof(Heightmap3DView.Plot), SurfacePlot);
            builder.AddComponentParameter(164, nameof(Heightmap3DView.Measurement), Measurement);
            builder.AddComponentParameter(165, nameof(Heightmap3DView.Palette), _palette);
            builder.AddComponentParameter(166, nameof(Heightmap3DView.Scale), Scale);
            builder.AddComponentParameter(167, nameof(Heightmap3DView.Overlay), ScaleLegend());
            builder.AddComponentParameter(168, nameof(Heightmap3DView.ZAxisName), L[Descriptor.ValueAxisLabel].Value);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(169, "div");
            builder.AddAttribute(170, "class", "heightmap-image-outer");
            builder.OpenElement(172, "div");
            builder.AddAttribute(173, "class", "heightmap-image-row");

            builder.OpenElement(175, "div");
            builder.AddAttribute(176, "class", "heightmap-image-host " + (_freeMode ? "free-mode" : ""));
            // The CSS aspect ratio follows the grid, and the data attributes expose grid size,
            // orientation and free endpoints on the host element handed to the JS module.
            builder.AddAttribute(177, "style", $"--ar: {_cols} / {_rows};");
            builder.AddAttribute(178, "data-cols", _cols);
            builder.AddAttribute(179, "data-rows", _rows);
            builder.AddAttribute(180, "data-horizontal", _horizontalSlice ? "1" : "0");
            builder.AddAttribute(181, "data-free-ax", _freeAx);
            builder.AddAttribute(182, "data-free-ay", _freeAy);
            builder.AddAttribute(183, "data-free-bx", _freeBx);
            builder.AddAttribute(184, "data-free-by", _freeBy);
            // Re-captured on each render, so the reference points at the host currently in the
            // document.
            builder.AddElementReferenceCapture(186, reference => _hostRef = reference);

            // Without a published snapshot image the host shows a message naming the metric whose
            // height data is missing.
            if (_cachedImageUrl != null)
            {
                builder.OpenElement(187, "img");
                // A filtered band's image is preferred once it exists for the current band,
                // cutoff, palette and range; otherwise the snapshot image stays.
                builder.AddAttribute(188, "src", BandImageUrl ?? _cachedImageUrl);
                builder.AddAttribute(189, "class", "heightmap-img");
                builder.AddAttribute(190, "alt");
                builder.AddAttribute(191, "draggable", "false");
                builder.CloseElement();

                // Active overlays are stacked over the image in list order, each filling the host
                // at its own opacity.
                foreach (var overlay in _overlays.Where(o => _overlayActive.Contains(o.SourceId)))
                {
                    builder.OpenComponent<AsyncImage>(193);
                    builder.AddComponentParameter(194, nameof(AsyncImage.FileRef), overlay.File);
                    builder.AddComponentParameter(195, nameof(AsyncImage.Fill), true);
                    builder.AddComponentParameter(196, nameof(AsyncImage.Style),
                        "opacity: " + OverlayOpacityOf(overlay.SourceId).ToString(CultureInfo.InvariantCulture));
                    builder.CloseComponent();
                }
            }
            else
            {
                builder.OpenElement(197, "div");
                builder.AddAttribute(198, "class", "heightmap-img-fallback");
                builder.AddContent(200, L["Heightmap preview unavailable ({0} height data missing).", Descriptor.MetricId].Value);
                builder.CloseElement();
            }

            if (_freeMode)
            {
                builder.OpenElement(201, "svg");
                builder.AddAttribute(202, "class", "heightmap-free-line");
                // The viewBox spans cell indices 0..cols-1 and 0..rows-1, so endpoint cells are
                // drawn directly as coordinates; Math.Max(1, ...) keeps a single-row or
                // single-column grid from producing a zero-size box.
                builder.AddAttribute(203, "viewBox", $"0 0 {Math.Max(1, _cols - 1)} {Math.Max(1, _rows - 1)}");
                // The drawing is stretched to the host without keeping its aspect ratio, and
                // non-scaling-stroke keeps the line width constant despite that stretch.
                builder.AddAttribute(204, "preserveAspectRatio", "none");
                builder.OpenElement(206, "line");
                builder.AddAttribute(207, "x1", _freeAx);
                builder.AddAttribute(208, "y1", _freeAy);
                builder.AddAttribute(209, "x2", _freeBx);
                builder.AddAttribute(210, "y2", _freeBy);
                builder.AddAttribute(211, "vector-effect", "non-scaling-stroke");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(214, "div");
                builder.AddAttribute(215, "class", "heightmap-free-handle a");
                // Handles use the same 0..count-1 mapping as the viewBox: with 101 columns, column
                // 25 lands at 25 %, so handles sit exactly on the line ends.
                builder.AddAttribute(216, "style", $"left: {FreePercent(_freeAx, _cols)}%; top: {FreePercent(_freeAy, _rows)}%;");
                builder.CloseElement();

                builder.OpenElement(219, "div");
                builder.AddAttribute(220, "class", "heightmap-free-handle b");
                builder.AddAttribute(221, "style", $"left: {FreePercent(_freeBx, _cols)}%; top: {FreePercent(_freeBy, _rows)}%;");
                builder.CloseElement();
            }
            else if (!_horizontalSlice)
            {
                builder.OpenElement(223, "div");
                builder.AddAttribute(224, "class", "heightmap-cursor-v");
                // Straight cursors sit at cell centres, (x + 0.5) / cols: with 200 columns, column
                // 99 gives 49.75 %.
                builder.AddAttribute(225, "style", "left: " + VLineLeftPercent.ToString(CultureInfo.InvariantCulture) + "%");
                builder.CloseElement();

                builder.OpenElement(227, "div");
                builder.AddAttribute(228, "class", "heightmap-cursor-dot vertical");
                builder.AddAttribute(229, "style", "left: " + DotLeftPercent.ToString(CultureInfo.InvariantCulture)
                    + "%; top: " + DotTopPercent.ToString(CultureInfo.InvariantCulture) + "%;");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(231, "div");
                builder.AddAttribute(232, "class", "heightmap-cursor-h");
                builder.AddAttribute(233, "style", "top: " + HLineTopPercent.ToString(CultureInfo.InvariantCulture) + "%");
                builder.CloseElement();

                builder.OpenElement(235, "div");
                builder.AddAttribute(236, "class", "heightmap-cursor-dot horizontal");
                builder.AddAttribute(237, "style", "left: " + DotLeftPercent.ToString(CultureInfo.InvariantCulture)
                    + "%; top: " + DotTopPercent.ToString(CultureInfo.InvariantCulture) + "%;");
                builder.CloseElement();
            }
            builder.CloseElement();

            // The colour legend sits beside the image inside the row; it renders nothing when no
            // scale applies.
            builder.AddContent(240, ScaleLegend());
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // The Both view draws a second 3D surface with the current cut, passing the grid size and
        // every cursor and free-line value so the cut matches the 2D image.
        if (_view == HeightmapView.Both)
        {
            builder.OpenElement(241, "div");
            builder.AddAttribute(242, "class", "heightmap-pane heightmap-pane-right heightmap-pane-3d-both");
            builder.OpenComponent<Heightmap3DView>(244);
            builder.AddComponentParameter(245, nameof(Heightmap3DView.Plot), SurfacePlot);
            builder.AddComponentParameter(246, nameof(Heightmap3DView.Measurement), Measurement);
            builder.AddComponentParameter(247, nameof(Heightmap3DView.Palette), _palette);
            builder.AddComponentParameter(248, nameof(Heightmap3DView.ZAxisName), L[Descriptor.ValueAxisLabel].Value);
            builder.AddComponentParameter(249, nameof(Heightmap3DView.Scale), Scale);
            builder.AddComponentParameter(250, nameof(Heightmap3DView.CutGridColumns), _cols);
            builder.AddComponentParameter(251, nameof(Heightmap3DView.CutGridRows), _rows);
            builder.AddComponentParameter(252, nameof(Heightmap3DView.ShowCut), true);
            builder.AddComponentParameter(253, nameof(Heightmap3DView.CutX), _indicatorX);
            builder.AddComponentParameter(254, nameof(Heightmap3DView.CutY), _indicatorY);
            builder.AddComponentParameter(255, nameof(Heightmap3DView.HorizontalSlice), _horizontalSlice);
            builder.AddComponentParameter(256, nameof(Heightmap3DView.FreeCut), _freeMode);
            builder.AddComponentParameter(257, nameof(Heightmap3DView.FreeAx), _freeAx);
            builder.AddComponentParameter(258, nameof(Heightmap3DView.FreeAy), _freeAy);
            builder.AddComponentParameter(259, nameof(Heightmap3DView.FreeBx), _freeBx);
            builder.AddComponentParameter(260, nameof(Heightmap3DView.FreeBy), _freeBy);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (_view == HeightmapView.Analysis)
        {
            builder.OpenElement(261, "div");
            builder.AddAttribute(262, "class", "heightmap-pane heightmap-pane-right");
            builder.OpenElement(264, "div");
            builder.AddAttribute(265, "class", "heightmap-profile-col heightmap-analysis-col");

            // A null result is shown as a spinner; the curve is computed in the background and the
            // pane fills in once it arrives.
            if (_abbott == null)
            {
                builder.OpenElement(267, "div");
                builder.AddAttribute(268, "class", "loading-container");
                builder.OpenComponent<Spinner>(270);
                builder.AddComponentParameter(271, nameof(Spinner.Size), Spinner.SpinnerSize.Large);
                builder.CloseComponent();
                builder.CloseElement();
            }
            else
            {
                // The analysis column shows the profile without the structure strip or overlay.
                builder.AddContent(272, ProfileView(false));

                builder.OpenElement(273, "div");
                builder.AddAttribute(274, "class", "topo-params");
                builder.AddAttribute(275, "title", L["Functional parameters of the levelled surface (equivalent-line method)."].Value);

                builder.OpenElement(277, "span");
                builder.AddAttribute(278, "class", "topo-params-title");
                builder.AddContent(280, L["Abbott-Firestone curve"].Value);
                builder.CloseElement();

                builder.OpenElement(282, "span");
                builder.AddAttribute(283, "class", "topo-param");
                builder.AddAttribute(284, "title", L["Sk — core height"].Value);
                builder.AddMarkupContent(286, "<span class=\"topo-param-name\">Sk</span>");
                builder.OpenElement(287, "span");
                // FormatTopo shows NaN as an en dash and picks decimals by magnitude.
                builder.AddContent(289, FormatTopo(_abbott.Parameters.Sk));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(291, "span");
                builder.AddAttribute(292, "class", "topo-param");
                builder.AddAttribute(293, "title", L["Spk — reduced peak height"].Value);
                builder.AddMarkupContent(295, "<span class=\"topo-param-name\">Spk</span>");
                builder.OpenElement(296, "span");
                builder.AddContent(298, FormatTopo(_abbott.Parameters.Spk));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(300, "span");
                builder.AddAttribute(301, "class", "topo-param");
                builder.AddAttribute(302, "title", L["Svk — reduced valley depth"].Value);
                builder.AddMarkupContent(304, "<span class=\"topo-param-name\">Svk</span>");
                builder.OpenElement(305, "span");
                builder.AddContent(307, FormatTopo(_abbott.Parameters.Svk));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(309, "span");
                builder.AddAttribute(310, "class", "topo-param");
                builder.AddAttribute(311, "title", L["Smr1 — peak material ratio"].Value);
                builder.AddMarkupContent(313, "<span class=\"topo-param-name\">Smr1</span>");
                builder.OpenElement(314, "span");
                // The material ratios are fractions and are shown as percentages: 0.123 becomes
                // 12.3 %.
                builder.AddContent(316, FormatTopo(_abbott.Parameters.Smr1 * 100d));
                builder.AddContent(317, " %");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(319, "span");
                builder.AddAttribute(320, "class", "topo-param");
                builder.AddAttribute(321, "title", L["Smr2 — valley material ratio"].Value);
                builder.AddMarkupContent(323, "<span class=\"topo-param-name\">Smr2</span>");
                builder.OpenElement(324, "span");
                builder.AddContent(326, FormatTopo(_abbott.Parameters.Smr2 * 100d));
                builder.AddContent(327, " %");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();

                builder.OpenComponent<AbbottFirestoneChart>(329);
                builder.AddComponentParameter(330, nameof(AbbottFirestoneChart.CurveA), _abbott.Curve);
                builder.AddComponentParameter(331, nameof(AbbottFirestoneChart.XAxisName), L["Material ratio [%]"].Value);
                builder.AddComponentParameter(332, nameof(AbbottFirestoneChart.YAxisName), L[Descriptor.ValueAxisLabel].Value);
                builder.AddComponentParameter(333, nameof(AbbottFirestoneChart.Height), "320");
                builder.CloseComponent();

                // Spatial parameters arrive after the Abbott curve, so this block appears only
                // once they are computed.
                if (_spatial != null)
                {
                    builder.OpenElement(334, "div");
                    builder.AddAttribute(335, "class", "topo-params");
                    builder.AddAttribute(336, "title", L["ACF decay distance per direction of the levelled surface."].Value);

                    builder.OpenElement(338, "span");
                    builder.AddAttribute(339, "class", "topo-params-title");
                    builder.AddContent(341, L["Direction & isotropy"].Value);
                    builder.CloseElement();

                    builder.OpenElement(343, "span");
                    builder.AddAttribute(344, "class", "topo-param");
                    builder.AddAttribute(345, "title", L["Sal — autocorrelation length"].Value);
                    builder.AddMarkupContent(347, "<span class=\"topo-param-name\">Sal</span>");
                    builder.OpenElement(348, "span");
                    builder.AddContent(350, FormatTopo(_spatial.Sal));
                    builder.AddContent(351, " mm");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(353, "span");
                    builder.AddAttribute(354, "class", "topo-param");
                    builder.AddAttribute(355, "title", L["Str — texture aspect ratio (1 = isotropic)"].Value);
                    builder.AddMarkupContent(357, "<span class=\"topo-param-name\">Str</span>");
                    builder.OpenElement(358, "span");
                    builder.AddContent(360, FormatTopo(_spatial.Str));
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(362, "span");
                    builder.AddAttribute(363, "class", "topo-param");
                    builder.AddAttribute(364, "title", L["Std — texture direction"].Value);
                    builder.AddMarkupContent(366, "<span class=\"topo-param-name\">Std</span>");
                    builder.OpenElement(367, "span");
                    builder.AddContent(369, FormatTopo(_spatial.StdDegrees));
                    builder.AddMarkupContent(370, "°");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(372, "span");
                    builder.AddAttribute(373, "class", "topo-param");
                    builder.AddAttribute(374, "title", L["Repeat — dominant repeat distance"].Value);
                    builder.OpenElement(376, "span");
                    builder.AddAttribute(377, "class", "topo-param-name");
                    builder.AddContent(379, L["Repeat"].Value);
                    builder.CloseElement();
                    builder.OpenElement(381, "span");
                    // The repeat distance is optional; without one an en dash is shown instead of
                    // a length.
                    builder.AddContent(383, _spatial.RepeatLength is { } repeat ? FormatTopo(repeat) + " mm" : "–");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();

                    builder.OpenComponent<DirectionRose>(385);
                    // The rose gets the decay per angle and the texture direction to mark on it.
                    builder.AddComponentParameter(386, nameof(DirectionRose.DecayByAngle), _spatial.DecayByAngle);
                    builder.AddComponentParameter(387, nameof(DirectionRose.StdDegrees), _spatial.StdDegrees);
                    builder.CloseComponent();
                }
            }

            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_view == HeightmapView.TwoD)
        {
            builder.OpenElement(388, "div");
            builder.AddAttribute(389, "class", "heightmap-pane heightmap-pane-right");
            builder.OpenElement(391, "div");
            builder.AddAttribute(392, "class", "heightmap-profile-col");
            builder.AddContent(394, ProfileView(true));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Image overlays are shown on the 2D heightmap, not on the 3D plot.</summary>
    private bool Show2D => _view != HeightmapView.ThreeD;

    /// <summary>Only a real measured height is filtered on profiles: the optical
    /// parameter is a computed signal, and its profile lines stay raw.</summary>
    private bool ProfileFiltered => !Descriptor.UseHdr;

    /// <summary>The structure analysis (wavelength spectrum, periodic / random split
    /// and the headline Ra / Rq / Rz figures) is defined on a measured surface height,
    /// so it follows the heightmap toggle and is hidden for the optical parameter.</summary>
    private bool SupportsStructure => !Descriptor.UseHdr
        && Descriptor.ValueAxisLabel.Contains("µm", StringComparison.OrdinalIgnoreCase);

    /// <summary>X3P is the ISO 25178-72 topography exchange format: it carries a
    /// measured height grid in SI length units only.</summary>
    private bool CanExportX3p => TopographyExport.IsAvailable
        && !Descriptor.UseHdr && TopographyUnits.MetresPer(Descriptor.Unit) != null;

    /// <summary>
    /// Uses the cached band plot for the current band and cutoff, or the unfiltered plot while that
    /// band is still being built.
    /// </summary>
    private GlossPlot3DData SurfacePlot => _band == TopographyBand.Original
        ? Plot
        : _bandPlots.GetValueOrDefault((_band, _cutoffMm)) ?? Plot;

    /// <summary>
    /// Null for the unfiltered band, and null for other bands until their image has been rendered
    /// for the current palette and scale.
    /// </summary>
    private string? BandImageUrl => _band == TopographyBand.Original
        ? null
        : _bandUrls.GetValueOrDefault((_band, _cutoffMm, _palette, ScaleKey));

    /// <summary>The scale follows the <b>displayed surface</b>, like a camera autoexposing
    /// on what it sees: the levelled surface always fills the range, which is what makes
    /// its texture readable at all, while the measured surface has to keep its bow. One
    /// range for both would either flatten the texture or invent a slope.</summary>
    private bool ScaleSupported => !Descriptor.UseHdr;

    /// <summary>
    /// Null for a filtered band whose plot has not been built yet, which hides the legend until it
    /// is.
    /// </summary>
    private HeightmapScale? AutoScale => _band == TopographyBand.Original
        ? _autoScaleOriginal
        : _bandAutoScales.GetValueOrDefault((_band, _cutoffMm));

    /// <summary>Pinned range when one is set, else the range of the displayed surface.</summary>
    private HeightmapScale? Scale => ScaleSupported ? (_fixedScale ?? AutoScale) : null;

    /// <summary>
    /// "auto" or the pinned min and max in round-trip format, so every distinct pinned range gives
    /// a distinct image cache key.
    /// </summary>
    private string ScaleKey => _fixedScale == null
        ? "auto"
        : string.Create(CultureInfo.InvariantCulture, $"{_fixedScale.Min:R}_{_fixedScale.Max:R}");

    /// <summary>The legend's range, exactly, when one is pinned.</summary>
    private (float Min, float Max)? FixedColorRange
    {
        get
        {
            // The optical parameter never carries a pinned range; for other metrics the pinned
            // bounds are narrowed to float for the image renderers.
            if (!ScaleSupported || _fixedScale is not { } scale) return null;
            return ((float) scale.Min, (float) scale.Max);
        }
    }

    /// <summary>
    /// All four use cell centres: (index + 0.5) / count * 100, so the first and last cells are half
    /// a cell in from each edge.
    /// </summary>
    private double VLineLeftPercent => (_indicatorX + 0.5) / _cols * 100.0;
    private double HLineTopPercent => (_indicatorY + 0.5) / _rows * 100.0;
    private double DotLeftPercent => (_indicatorX + 0.5) / _cols * 100.0;
    private double DotTopPercent => (_indicatorY + 0.5) / _rows * 100.0;

    /// <summary>
    /// Maps an endpoint index over count - 1 so the last index lands on 100 %; with 5 rows, row 2
    /// gives 50, and a single cell gives 0.
    /// </summary>
    private static string FreePercent(int value, int count) =>
        (count > 1 ? value / (double)(count - 1) * 100d : 0d).ToString("0.###",
            System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Position of the cursor along the profile: the horizontal profile runs along the columns, and
    /// the vertical one runs bottom to top, so row y becomes rows - 1 - y; with 100 rows, row 10 is
    /// index 89. Free mode shows no marker.
    /// </summary>
    private int? MarkerIndex => _freeMode
        ? null
        : _horizontalSlice ? _indicatorX : (_rows - 1 - _indicatorY);

    /// <summary>
    /// On the first render, or when the bound measurement changes, loads preferences and binds the
    /// new data; every other render only rechecks the JS registration.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The preview draws its default crosshair server-side, so it shows when
        // opened. The JS layer only exists to move the crosshair by dragging.
        if (firstRender || (_hasPlot && Measurement?.Identifier != _boundMeasurementId))
        {
            // Preferences are read first because the band they restore decides which pinned range
            // is fetched next.
            RestorePreferences();
            if (ScaleSupported)
            {
                // The flag stops a second subscription on rebinding and tells DisposeAsync whether
                // to unsubscribe.
                if (!_scaleSubscribed) ScaleService.Changed += OnScaleChanged;
                _scaleSubscribed = true;
                _fixedScale = await ScaleService.GetFixed(Descriptor.MetricId, _band);
            }

            // The binding runs on a worker thread; state is written directly, while the loading
            // flag and re-render are posted back through InvokeAsync. An exception is only written
            // to the console.
            await Task.Run(() =>
            {
                try
                {
                    Loading = true;
                    _hasPlot = true;
                    // Grid size is taken from the current plot on every bind, before any cursor
                    // value is clamped to it.
                    _cols = Plot.Columns;
                    _rows = Plot.Rows;

                    var measurementId = Measurement.Identifier;
                    if (measurementId != _boundMeasurementId)
                    {
                        _boundMeasurementId = measurementId;
                        // Everything derived from the previous measurement is dropped: images,
                        // analysis results, band plots, band images and automatic ranges.
                        _cachedImageUrl = null;
                        _abbott = null;
                        _spatial = null;
                        _bandPlots.Clear();
                        _bandUrls.Clear();
                        _bandAutoScales.Clear();

                        // The automatic range belongs to this measurement alone: the
                        // texture of another one is normalised to its own, and both
                        // would otherwise compare as if one number described them.
                        _autoScaleOriginal = HeightmapScale.AutoOf(Plot);
                        // A new measurement starts at x1.0 amplification on a vertical profile;
                        // the free line defaults across the middle row, so a 200 by 100 grid gets
                        // endpoints (50, 50) and (150, 50).
                        _hdrIndex = 1;
                        _horizontalSlice = false;
                        _freeMode = false;
                        _freeAx = _cols / 4; _freeAy = _rows / 2;
                        _freeBx = _cols * 3 / 4; _freeBy = _rows / 2;

                        // Reopening restores the view as it was left.
                        if (InitialCursor != null)
                            ApplyCursor(InitialCursor);
                        else if (Descriptor.UseHdr &&
                                 GlossCompactMeasurementParser.TryParseComPixel(Measurement, out var hdrPoint))
                        {
                            // The parsed point is clamped into the grid before the cast, so a
                            // point outside the image still lands on an edge cell.
                            _indicatorX = (int)Math.Clamp(hdrPoint.X, 0, _cols - 1);
                            _indicatorY = (int)Math.Clamp(hdrPoint.Y, 0, _rows - 1);
                        }
                        else
                        {
                            // Without a stored cursor or parsed point, the cursor starts at the
                            // grid centre.
                            _indicatorX = _cols / 2; _indicatorY = _rows / 2;
                        }

                        // A new measurement needs its image rendered; the same measurement only
                        // needs its profile refreshed.
                        RefreshSnapshot(rebuildImage: true);
                    }
                    else
                    {
                        RefreshSnapshot(rebuildImage: false);
                    }

                    // Loading is cleared and a render requested on the renderer's context, since
                    // this code runs on the worker thread.
                    _ = InvokeAsync(() => { Loading = false; });
                    _ = InvokeAsync(StateHasChanged);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            });

            // Not awaited: the band image renders in the background and triggers its own re-render
            // when stored.
            _ = ComputeBandImageAsync();

            // A restored Analysis view needs its curve started here, because SetView is not called
            // for it.
            if (_view == HeightmapView.Analysis && _abbott == null)
                _ = ComputeAbbottAsync();

            // If Loading is still true here, the call returns at once, and a later render reaches
            // the final call below and registers instead.
            await EnsurePointerRegistration();
            return;
        }

        // Two heightmap layers (for instance 3D and 2D) each register their own handlers
        // on the shared DotNetObjectReference. Whichever registration ran first is tied
        // to that layer's own element, so the surviving reference fires only on one of the
        // two layers and the indicator or line endpoints end up unusable on the other.
        // Register again when the mode changes so the live registration always belongs to
        // the element that is actually on screen.
        await EnsurePointerRegistration();
    }

    /// <summary>Does nothing while this layer renders another visualisation (3D tab): then it must
    /// not bind its DotNetObjectReference, because the other layer's registration is the one
    /// to keep.</summary>
    private async Task EnsurePointerRegistration()
    {
        // While loading, the spinner replaces the host, so _hostRef would not be the image host;
        // in the 3D-only view there is no host at all.
        if (!Show2D || Loading) return;

        try
        {
            _objRef ??= DotNetObjectReference.Create(this);
            var module = await GetJsModuleAsync();
            // The two handlers are swapped, detaching the other one before attaching the one the
            // current mode needs, so only one drag behaviour is bound at a time.
            if (_freeMode)
            {
                if (_pointerRegistered)
                {
                    await module.InvokeVoidAsync("unregister", _hostRef);
                    _pointerRegistered = false;
                }
                if (!_freeRegistered)
                {
                    await module.InvokeVoidAsync("registerFreeLine", _objRef, _hostRef);
                    _freeRegistered = true;
                }
            }
            else
            {
                if (_freeRegistered)
                {
                    await module.InvokeVoidAsync("unregisterFreeLine", _hostRef);
                    _freeRegistered = false;
                }
                if (!_pointerRegistered)
                {
                    await module.InvokeVoidAsync("register", _objRef, _hostRef);
                    _pointerRegistered = true;
                }
            }
        }
        catch { /* ignored - module is unavailable during prerender */ }
    }

    /// <summary>
    /// Called by the parent for every thumbnail as well as for the opened measurement:
    /// the overlays are listed from files, and redone only when it is another one.
    /// </summary>
    protected override void OnParametersSet()
    {
        // The overlay list is rebuilt only when the measurement identifier changes, so frequent
        // parameter updates do not re-read the overlay files.
        if (_overlaysMeasurementId == Measurement?.Identifier) return;
        _overlaysMeasurementId = Measurement?.Identifier;
        _overlays = Measurement == null
            ? new List<OverlayOption>()
            : ImageOverlays.For(Measurement, null);
        // Active overlays are cleared for the new list, but opacities stay keyed by source id.
        _overlayActive.Clear();
    }

    private string? _overlaysMeasurementId;

    /// <summary>
    /// An overlay without a stored opacity is drawn fully opaque.
    /// </summary>
    private double OverlayOpacityOf(string sourceId) =>
        _overlayOpacity.TryGetValue(sourceId, out var value) ? value : 1;

    private async Task ExportX3p()
    {
        // Exports the surface currently shown, which is the filtered band once it is built;
        // failures are reported through the alert service rather than thrown.
        try { await TopographyExport.ExportX3p(SurfacePlot, Descriptor.Unit, Measurement, Descriptor.MetricId); }
        catch (Exception ex) { await AlertService.ShowError(L["Export failed"], ex.Message); }
    }

    /// <summary>
    /// Opened with the current view, so it comes up where the panel is and hands the
    /// view back unless they are still the same.
    /// </summary>
    private async Task OpenEnlarged()
    {
        // Without a measurement there is nothing to hand to the dialog.
        if (Measurement == null) return;

        // Awaits opening the dialog and then its Closed task, so the code below runs only after
        // the user closes the enlarged view.
        await (await CorDialog.Open<HeightmapEnlargedDialog>(dialog =>
        {
            dialog.Title = L["Heightmap"];
            dialog.Measurement = Measurement;
            dialog.Plot = Plot;
            dialog.Descriptor = Descriptor;
            dialog.Cursor = CurrentCursor;
        })).Closed;
        // The dialog may have stored another view, palette, band or cutoff for this metric; they
        // are read back here.
        await AdoptPreferences();
    }

    /// <summary>Where this instance is now — what the dialog takes over and hands back.</summary>
    private HeightmapCursor CurrentCursor => new(
        _indicatorX, _indicatorY, _horizontalSlice, _freeMode,
        _freeAx, _freeAy, _freeBx, _freeBy);

    /// <summary>
    /// Every coordinate is clamped to the current grid; Math.Max(0, ...) keeps the upper bound
    /// valid even for an empty grid.
    /// </summary>
    private void ApplyCursor(HeightmapCursor cursor)
    {
        _indicatorX = Math.Clamp(cursor.X, 0, Math.Max(0, _cols - 1));
        _indicatorY = Math.Clamp(cursor.Y, 0, Math.Max(0, _rows - 1));
        _horizontalSlice = cursor.Horizontal;
        _freeMode = cursor.Free;
        _freeAx = Math.Clamp(cursor.FreeAx, 0, Math.Max(0, _cols - 1));
        _freeAy = Math.Clamp(cursor.FreeAy, 0, Math.Max(0, _rows - 1));
        _freeBx = Math.Clamp(cursor.FreeBx, 0, Math.Max(0, _cols - 1));
        _freeBy = Math.Clamp(cursor.FreeBy, 0, Math.Max(0, _rows - 1));
    }

    /// <summary>
    /// The enlargement dialog changed these preferences and put back the cursor it
    /// took, so reading them back is what brings the view along with it — and recomputes
    /// only what is missing, which is nothing if nothing there changed.
    /// </summary>
    private async Task AdoptPreferences()
    {
        // The current settings are kept so that, after re-reading preferences, only the parts that
        // actually changed are recomputed.
        var view = _view;
        var palette = _palette;
        var band = _band;
        var cutoff = _cutoffMm;
        RestorePreferences();
        // Nothing changed in the dialog, so nothing needs recomputing.
        if (_view == view && _palette == palette && _band == band && _cutoffMm == cutoff) return;

        // The old view is put back before calling SetView, because SetView returns early when the
        // view is unchanged and would otherwise skip its registration, Abbott and structure steps.
        var mode = _view;
        _view = view;
        SetView(mode);
        // A different band or cutoff needs the full band pipeline; a change of palette or view
        // only needs the images redrawn.
        if (_band != band || _cutoffMm != cutoff)
            await OnBandChanged();
        else
        {
            _ = ComputeBandImageAsync();
            RefreshSnapshot(rebuildImage: true);
        }
        StateHasChanged();
    }

    /// <summary>
    /// Keys are scoped per metric, for example "Heightmap.View." followed by the metric id.
    /// </summary>
    private string PreferenceKey(string name) => $"Heightmap.{name}.{Descriptor.MetricId}";

    /// <summary>The last visualisation, surface and band are remembered, per metric.</summary>
    private void RestorePreferences()
    {
        // Defaults are the 2D view, the descriptor's palette, the unfiltered band and a 2.5 mm
        // cutoff.
        _view = Preferences.GetEnum(PreferenceKey("View"), HeightmapView.TwoD);
        _palette = Preferences.GetEnum(HeightmapPalettes.PreferenceKey(Descriptor.MetricId),
            Descriptor.DefaultPalette);
        _band = Preferences.GetEnum(PreferenceKey("Band"), TopographyBand.Original);
        var cutoff = Preferences.GetDouble(PreferenceKey("Cutoff"), 2.5);
        // A stored cutoff that is not among the offered options falls back to 2.5 mm, so the
        // picker always shows a value it can select.
        _cutoffMm = HeightmapTopographyMath.CutoffOptionsMm.Contains(cutoff) ? cutoff : 2.5;
    }

    private void SetView(HeightmapView view)
    {
        // Re-selecting the current view does nothing, not even persisting it.
        if (_view == view) return;
        Preferences.SetEnum(PreferenceKey("View"), view);

        // Registration follows what is actually on screen, not what was last computed:
        // when only the 3D shows, the 2D layer is hidden and must be dropped.
        var was2D = Show2D;
        _view = view;
        // Leaving the 2D image removes its host element, so both flags are cleared and the next
        // return to 2D registers afresh.
        if (was2D && !Show2D)
        {
            _pointerRegistered = false;
            _freeRegistered = false;
        }

        // The Abbott curve is computed lazily, the first time the analysis pane is shown after a
        // band change.
        if (view == HeightmapView.Analysis && _abbott == null)
            _ = ComputeAbbottAsync();

        // Structure sizes follow the drag window, so turning them on before the first
        // drag waited for the default centre window and then never updated. Rebuild once
        // when they are shown, drop them otherwise.
        if (StructureActive && _structure == null)
            RefreshSnapshot(rebuildImage: false);
        else if (!StructureActive)
            _structure = null;
    }

    private async Task SetBand(TopographyBand band)
    {
        // The same band again triggers no recomputation.
        if (_band == band)
            return;

        _band = band;
        // The choice is stored before the recomputation, so it persists even if the work below is
        // abandoned.
        Preferences.SetEnum(PreferenceKey("Band"), band);
        await OnBandChanged();
    }

    private async Task SetCutoff(double cutoffMm)
    {
        // The same cutoff again triggers no recomputation.
        if (_cutoffMm == cutoffMm) return;
        _cutoffMm = cutoffMm;
        Preferences.SetDouble(PreferenceKey("Cutoff"), cutoffMm);
        await OnBandChanged();
    }

    /// <summary>
    /// The surface drives everything below it: the image, the profile, its parameters,
    /// the structure analysis and the Abbott curve.
    /// </summary>
    private async Task OnBandChanged()
    {
        // Pinned ranges are stored per band, so the range has to be read again for the new band.
        if (ScaleSupported)
            _fixedScale = await ScaleService.GetFixed(Descriptor.MetricId, _band);
        // The snapshot image is re-rendered only when returning to the unfiltered band on a scaled
        // metric; filtered bands get their image from ComputeBandImageAsync below.
        RefreshSnapshot(rebuildImage: _band == TopographyBand.Original && ScaleSupported);
        _ = ComputeBandImageAsync();
        // The previous curve belongs to the old band; it is recomputed now only if the analysis
        // pane is shown, otherwise when that view is next selected.
        _abbott = null;
        if (_view == HeightmapView.Analysis)
        {
            _ = ComputeAbbottAsync();
        }
    }

    /// <summary>
    /// Returns the plot for a band and cutoff, building and caching it on a worker thread the first
    /// time; the unfiltered band is simply the bound plot.
    /// </summary>
    private async Task<GlossPlot3DData?> GetBandPlot(TopographyBand band, double cutoffMm)
    {
        if (band == TopographyBand.Original)
            return Plot;

        if (_bandPlots.TryGetValue((band, cutoffMm), out var cached))
            return cached;

        // Plot is copied to a local so the worker builds from the plot current at the call, even
        // if the parameter changes meanwhile.
        var source = Plot;
        var built = await Task.Run(() =>
            HeightmapTopographyMath.BuildBandPlot(source, band, cutoffMm));
        _bandPlots[(band, cutoffMm)] = built;
        // The automatic range is stored with the plot, which is what makes AutoScale and the
        // legend available for this band.
        _bandAutoScales[(band, cutoffMm)] = HeightmapScale.AutoOf(built);
        return built;
    }

    private async Task ComputeBandImageAsync()
    {
        // All settings are captured before the first await, so the finished image is stored under
        // the combination it was rendered for even if the user changes settings meanwhile.
        var band = _band;
        var cutoffMm = _cutoffMm;
        var palette = _palette;
        var scaleKey = ScaleKey;
        var range = FixedColorRange;
        // The unfiltered band uses the snapshot image, and an image already cached for this
        // combination is not rendered again.
        if (band == TopographyBand.Original || _bandUrls.ContainsKey((band, cutoffMm, palette, scaleKey)))
            return;

        var bandPlot = await GetBandPlot(band, cutoffMm);
        // Rendered on a worker thread; the pinned bounds are passed when set, and nulls let the
        // renderer choose the range.
        var png = bandPlot == null ? null : await Task.Run(() =>
            GraphService.BuildHeightmapComparePng(null, bandPlot, false, palette,
                range?.Min, range?.Max));
        // The media key contains measurement, metric, band, cutoff, palette and scale key, so each
        // combination maps to its own stored image.
        var url = png == null ? null : await MediaUrls.GetOrCreateUrl(
            $"hm-band::{Measurement?.Identifier}::{Descriptor.MetricId}::{band}::{cutoffMm}::{palette}::{scaleKey}",
            "image/png", () => Task.FromResult<byte[]?>(png));
        _bandUrls[(band, cutoffMm, palette, scaleKey)] = url!;
        // Stores the URL and asks for a render through the renderer's context, since this may
        // resume off it.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Published beside the palette renders, on its own key so it lives alongside them.
    /// </summary>
    private async Task PublishSnapshotImage(string key, byte[] png)
    {
        // The URL is published on the key the caller built and assigned on the renderer's context,
        // so the image swaps in on the next render.
        var url = await MediaUrls.GetOrCreateUrl(key, "image/png",
            () => Task.FromResult<byte[]?>(png));
        // Without a URL the previous image stays in place.
        if (url == null) return;
        await InvokeAsync(() =>
        {
            _cachedImageUrl = url;
            StateHasChanged();
        });
    }

    // ---------------- Topography analysis view ----------------

    /// <summary>
    /// The levelled surface is what ISO 25178 calls S, and its Abbott curve plus
    /// texture anisotropy are surface-only measures, so computed once per band.
    /// </summary>
    private async Task ComputeAbbottAsync()
    {
        // Band and cutoff are captured so a result computed for old settings can be recognised and
        // discarded below.
        var band = _band;
        var cutoffMm = _cutoffMm;
        // If no band plot is returned, the curve is computed on the unfiltered plot.
        var bandPlot = await GetBandPlot(band, cutoffMm) ?? Plot;
        var computed = await Task.Run(() => HeightmapTopographyMath.ComputeAbbott(bandPlot));
        // The cutoff may have moved while the curve was computing: a stale curve would
        // otherwise replace the one for the current band.
        if (band != _band || cutoffMm != _cutoffMm) return;
        // The curve is shown first, before the slower spatial parameters start.
        _abbott = computed;
        await InvokeAsync(StateHasChanged);

        // Spatial parameters are computed once per measurement from the unfiltered plot, not per
        // band.
        if (_spatial == null)
        {
            var plot = Plot;
            var spatial = await Task.Run(() => HeightmapTopographyMath.ComputeSpatial(plot));
            _spatial = spatial;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Band labels and ranges come from the picker, so the profile title uses the same wording as
    /// the control.
    /// </summary>
    private string BandLabel(TopographyBand band) => TopographyBandPicker.Label(band, L);

    private string BandRangeLabel(TopographyBand band) => TopographyBandPicker.RangeLabel(band, _cutoffMm, L);

    /// <summary>
    /// Waviness and roughness name the cutoff, other filtered bands name their range, and the
    /// unfiltered band is the primary profile.
    /// </summary>
    private string ProfileTitle => _band switch
    {
        TopographyBand.Waviness => $"{L["Waviness profile"]} (λc {FormatCutoff(_cutoffMm)} mm)",
        TopographyBand.Roughness => $"{L["Roughness profile"]} (λc {FormatCutoff(_cutoffMm)} mm)",
        TopographyBand.Base or TopographyBand.Fine => $"{L["Profile"]} {BandLabel(_band)} ({BandRangeLabel(_band)})",
        _ => L["Primary profile"]
    };

    /// <summary>The band profiles are filtered by the Gaussian filter of ISO 16610-21, as
    /// the waviness and roughness grids are; the unfiltered one is the primary profile of
    /// the levelled surface.</summary>
    private string? ProfileHint => _band == TopographyBand.Original
        ? null
        : L["Levelled profile, Gaussian profile filter (ISO 16610-21)."];

    private static string FormatCutoff(double cutoffMm) => TopographyBandPicker.FormatCutoff(cutoffMm);

    /// <summary>
    /// Draws nothing when no scale applies, which covers the optical parameter and a filtered band
    /// whose automatic range is not built yet.
    /// </summary>
    private RenderFragment ScaleLegend() => builder =>
    {
        if (Scale is not { } scale) return;

        // The colour bar, whose ticks are positioned measures rather than equally spaced
        // labels; the pin keeps that range for all measurements of this metric.
        builder.OpenComponent<ColorScaleBar>(0);
        builder.AddAttribute(1, nameof(ColorScaleBar.Gradient),
            HeightmapPalettes.ToCssGradient(_palette, "to top"));
        builder.AddAttribute(2, nameof(ColorScaleBar.Min), scale.Min);
        builder.AddAttribute(3, nameof(ColorScaleBar.Max), scale.Max);
        // Seven tick values are requested from the scale for the bar.
        builder.AddAttribute(4, nameof(ColorScaleBar.Ticks), scale.Ticks(7));
        builder.AddAttribute(5, nameof(ColorScaleBar.Unit), L[Descriptor.ValueAxisLabel]);
        builder.AddAttribute(6, nameof(ColorScaleBar.IsFixed), scale.IsFixed);
        builder.AddAttribute(7, nameof(ColorScaleBar.PinTitle),
            scale.IsFixed ? L["Automatic range"] : L["Keep this range for all measurements"]);
        builder.AddAttribute(8, nameof(ColorScaleBar.ResetTitle), L["Automatic range"]);
        builder.AddAttribute(9, nameof(ColorScaleBar.EditTitle),
            L["Click the top or bottom value to set a fixed range"]);
        // Editing or pinning only writes to the scale service; _fixedScale is re-read in
        // OnScaleChanged when the service raises Changed for this metric.
        builder.AddAttribute(10, nameof(ColorScaleBar.RangeChanged),
            EventCallback.Factory.Create<(double Min, double Max)>(this, PinScale));
        builder.AddAttribute(11, nameof(ColorScaleBar.ResetRequested),
            EventCallback.Factory.Create(this, ResetScale));
        builder.CloseComponent();
    };

    /// <summary>
    /// Pinned per surface, because a setting is read by what it is about rather than by
    /// what happens to be shown next to it: the waviness bow and the micro-texture of the
    /// same measurement are two different questions.
    /// </summary>
    private Task PinScale((double Min, double Max) range) =>
        ScaleService.SetFixed(Descriptor.MetricId, _band, new HeightmapScale(range.Min, range.Max, true));

    /// <summary>
    /// Clearing the pin for the current band returns it to the automatic range.
    /// </summary>
    private Task ResetScale() => ScaleService.SetFixed(Descriptor.MetricId, _band, null);

    /// <summary>
    /// Another heightmap section of the same metric has pinned or unpinned. This one has
    /// to state its scale all over again.
    /// </summary>
    private void OnScaleChanged(string metricId)
    {
        // Changes to other metrics' ranges do not concern this section.
        if (metricId != Descriptor.MetricId) return;
        // The event may arrive outside the renderer's context, so the work is posted through
        // InvokeAsync: read the range, redraw the snapshot image on it, render the band image
        // under the new scale key, then re-render.
        _ = InvokeAsync(async () =>
        {
            _fixedScale = await ScaleService.GetFixed(Descriptor.MetricId, _band);
            RefreshSnapshot(rebuildImage: true);
            await ComputeBandImageAsync();
            StateHasChanged();
        });
    }

    /// <summary>
    /// The optical parameter gets its raw profile with a service-supplied axis maximum; measured
    /// heights get a titled, filtered profile, optional structure and the pinned vertical range.
    /// </summary>
    private RenderFragment ProfileView(bool withStructure) => builder =>
    {
        if (Descriptor.UseHdr)
        {
            builder.OpenComponent<ProfileParametersStrip>(0);
            builder.AddComponentParameter(1, nameof(ProfileParametersStrip.ParametersA), _profileParameters);
            builder.AddComponentParameter(2, nameof(ProfileParametersStrip.ValueAxisLabel), L[Descriptor.ValueAxisLabel].Value);
            builder.CloseComponent();

            builder.OpenComponent<ProfileChart>(3);
            builder.AddComponentParameter(4, nameof(ProfileChart.ProfileLine), _profileLine);
            builder.AddComponentParameter(5, nameof(ProfileChart.MarkerIndex), MarkerIndex);
            builder.AddComponentParameter(6, nameof(ProfileChart.MarkerIndexChanged),
                EventCallback.Factory.Create<int>(this, OnMarkerPicked));
            // When no snapshot exists yet, the axis maximum falls back to 100.
            builder.AddComponentParameter(7, nameof(ProfileChart.YAxisMax), _snapshot?.ProfileYAxisMax ?? 100);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<ProfileParametersStrip>(0);
        builder.AddComponentParameter(1, nameof(ProfileParametersStrip.ParametersA), _profileParameters);
        builder.AddComponentParameter(2, nameof(ProfileParametersStrip.ValueAxisLabel), L[Descriptor.ValueAxisLabel].Value);
        builder.AddComponentParameter(3, nameof(ProfileParametersStrip.Title), ProfileTitle);
        builder.AddComponentParameter(4, nameof(ProfileParametersStrip.Hint), ProfileHint);
        builder.CloseComponent();

        // The structure strip is drawn in the 2D view only; the analysis pane passes false.
        if (withStructure)
        {
            // Periodic / random split of the active band's profile. It sits above the
            // chart, under the profile parameters.
            builder.OpenComponent<ProfileStructureStrip>(0);
            builder.AddComponentParameter(1, nameof(ProfileStructureStrip.Structure), _structure);
            builder.CloseComponent();
        }

        builder.OpenComponent<ProfileChart>(1);
        builder.AddComponentParameter(2, nameof(ProfileChart.ProfileLine), _profileLine);
        builder.AddComponentParameter(3, nameof(ProfileChart.MarkerIndex), MarkerIndex);
        builder.AddComponentParameter(4, nameof(ProfileChart.MarkerIndexChanged),
            EventCallback.Factory.Create<int>(this, OnMarkerPicked));
        builder.AddComponentParameter(5, nameof(ProfileChart.Structure), withStructure ? _structure : null);
        builder.AddComponentParameter(6, nameof(ProfileChart.YAxisMax), 0.0);
        builder.AddComponentParameter(7, nameof(ProfileChart.YAxisMin), (double?)null);
        // The locked vertical window. Pinned only once a fixed range exists;
        // null keeps the automatic scale, exactly as before any range was set.
        builder.AddComponentParameter(8, nameof(ProfileChart.YAxisRange),
            _fixedScale is { } scale ? (scale.Min, scale.Max) : (ValueTuple<double, double>?)null);
        builder.AddComponentParameter(9, nameof(ProfileChart.XAxisName), L["Distance [mm]"].Value);
        builder.AddComponentParameter(10, nameof(ProfileChart.YAxisName), L[Descriptor.ValueAxisLabel].Value);
        builder.CloseComponent();
    };

    /// <summary>En-dash for a missing value; scales with the column like the other cards.</summary>
    private static string FormatTopo(double value)
    {
        // A NaN value, used for missing results, becomes an en dash.
        if (double.IsNaN(value)) return "–";
        var a = Math.Abs(value);
        // Decimals shrink as magnitude grows: 0.01234 gives 0.012, 12.345 gives 12.3, 150.6 gives
        // 151; no culture is passed, so the current culture formats it.
        return value.ToString(a >= 100 ? "0" : a >= 10 ? "0.0" : a >= 1 ? "0.00" : "0.000");
    }

    /// <summary>
    /// Any index outside 0..2 counts as x1.0.
    /// </summary>
    private double HdrModifier => _hdrIndex switch { 0 => 0.1, 1 => 1.0, 2 => 10.0, _ => 1.0 };

    private string HdrClass(int idx) => _hdrIndex == idx ? "active" : "";

    /// <summary>
    /// The amplification changes the pixels, so the image is rebuilt; the button's event callback
    /// re-renders afterwards.
    /// </summary>
    private void SetHdr(int idx)
    {
        _hdrIndex = idx;
        RefreshSnapshot(rebuildImage: true);
    }

    private string PaletteLabel(Zalralix.Services.Gloss.HeightmapPalette palette) => palette switch
    {
        Zalralix.Services.Gloss.HeightmapPalette.GreyScale => L["Greyscale"],
        Zalralix.Services.Gloss.HeightmapPalette.Rainbow => L["Rainbow"],
        Zalralix.Services.Gloss.HeightmapPalette.Glacial => L["Glacial"],
        Zalralix.Services.Gloss.HeightmapPalette.Embers => L["Embers"],
        _ => palette.ToString()
    };

    private void SetPalette(Zalralix.Services.Gloss.HeightmapPalette palette)
    {
        // Re-selecting the current palette does nothing.
        if (_palette == palette) return;
        _palette = palette;
        Preferences.SetEnum(Zalralix.Services.Gloss.HeightmapPalettes.PreferenceKey(Descriptor.MetricId), palette);
        // Both images depend on the palette, so the band image and the snapshot image are rendered
        // again.
        _ = ComputeBandImageAsync();
        RefreshSnapshot(rebuildImage: true);
    }

    /// <summary>
    /// The image does not change with the profile mode, so only the profile is refreshed; the
    /// handler swap follows in OnAfterRenderAsync after the re-render.
    /// </summary>
    private void SetProfileMode(bool horizontal, bool free)
    {
        _horizontalSlice = horizontal;
        _freeMode = free;
        RefreshSnapshot(rebuildImage: false);
    }

    /// <summary>
    /// Recomputes the service snapshot for the current cursor, mode, palette and range, then
    /// rebuilds the displayed profile, its parameters and the structure split from it; rebuildImage
    /// asks the service for a new image as well.
    /// </summary>
    private void RefreshSnapshot(bool rebuildImage)
    {
        try
        {
            // Before binding, or without a measurement, there is nothing to compute.
            if (!_hasPlot || Measurement == null)
                return;

            (GlossPoint2d Start, GlossPoint2d End)? freeLine = _freeMode
                ? (new GlossPoint2d(_freeAx, _freeAy), new GlossPoint2d(_freeBx, _freeBy))
                : null;

            // The optical parameter is rendered with the amplification factor; other metrics with
            // the pinned range, or the automatic one when none is pinned.
            var snapshot = Descriptor.UseHdr
                ? GraphService.BuildGlossInteractiveGraph(Measurement, HdrModifier, _indicatorX, _indicatorY, _horizontalSlice, rebuildImage, Plot, _palette, freeLine)
                : GraphService.BuildTextureInteractiveGraph(Measurement, _indicatorX, _indicatorY, _horizontalSlice, rebuildImage, Plot, _palette, freeLine, FixedColorRange);

            // A new image is published only when the snapshot carries one; otherwise the current
            // URL stays.
            if (snapshot.ImagePng != null)
            {
                // One stored image per settings combination, so swapping back and forth
                // between combinations cached is an immediate URL switch — no palette
                // pixel rebuild. The scale is part of the key: the same sample re-rendered
                // on another range is another image, not the same one.
                var snapshotKey = $"hm-snap::{Measurement.Identifier}::{Descriptor.MetricId}::{_palette}::{_hdrIndex}::{ScaleKey}";
                // Publishing is not awaited; the URL replaces the current one once it is created.
                _ = PublishSnapshotImage(snapshotKey, snapshot.ImagePng);
            }

            _snapshot = snapshot;
            // The bands filter the drawn profile the same way the service's grids were
            // made, so the parameters describe what is actually displayed rather than
            // the raw surface's profile. The optical parameter keeps its raw line and
            // its own raw parameters.
            if (ProfileFiltered)
            {
                // The displayed line is filtered for the active band and cutoff, and the
                // parameters are computed from that filtered line with the band's parameter
                // prefix.
                _profileLine = ProfileParameterMath.FilterProfileLine(
                    snapshot.ProfileLine, _band, _cutoffMm);
                _profileParameters = ProfileParameterMath.FromFilteredProfileLine(
                    _profileLine, ProfileParameterMath.PrefixOf(_band));
            }
            else
            {
                _profileLine = snapshot.ProfileLine;
                _profileParameters = ProfileParameterMath.FromProfileLine(snapshot.ProfileLine);
            }
            // The structure split is taken from the displayed line, and only while the overlay is
            // active.
            _structure = StructureActive
                ? ProfileStructureMath.FromProfileLine(_profileLine)
                : null;
        }
        catch (Exception ex)
        {
            // Failures are only written to the console, leaving the previous snapshot, profile and
            // parameters in place.
            Console.WriteLine(ex);
        }
    }

    /// <summary>
    /// The periodic / random analysis is defined on a measured surface height, so it is
    /// only relevant on the heightmap visualisation — hidden for the optical parameter
    /// and shown on the 2D view only.
    /// </summary>
    private bool StructureActive => SupportsStructure && _structureOverlay && _view == HeightmapView.TwoD;

    /// <summary>
    /// Only the profile is refreshed, not the image: the line does not depend on
    /// periodic / random.
    /// </summary>
    private void SetStructureOverlay(bool enabled)
    {
        // Only the profile is refreshed; the image does not depend on the overlay.
        _structureOverlay = enabled;
        RefreshSnapshot(rebuildImage: false);
    }

    /// <summary>
    /// Called from the JS module while the cursor is dragged; coordinates are clamped to the grid
    /// and a render is requested explicitly because JS-invoked methods do not re-render on their
    /// own.
    /// </summary>
    [JSInvokable]
    public async Task OnIndicatorMovedAsync(int x, int y)
    {
        _indicatorX = Math.Clamp(x, 0, Math.Max(0, _cols - 1));
        _indicatorY = Math.Clamp(y, 0, Math.Max(0, _rows - 1));

        RefreshSnapshot(rebuildImage: false);
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The inverse of MarkerIndex: with 100 rows, index 89 on a vertical profile moves the cursor
    /// to row 10; free mode has no marker, so picks are ignored.
    /// </summary>
    private void OnMarkerPicked(int index)
    {
        if (_freeMode)
            return;

        if (_horizontalSlice)
            _indicatorX = Math.Clamp(index, 0, Math.Max(0, _cols - 1));
        else
            _indicatorY = Math.Clamp(_rows - 1 - index, 0, Math.Max(0, _rows - 1));

        // Triggered through an EventCallback, so the component re-renders after this returns.
        RefreshSnapshot(rebuildImage: false);
    }

    /// <summary>
    /// Called from the JS module while a free-line endpoint is dragged; every coordinate is clamped
    /// before the profile is recomputed and a render requested.
    /// </summary>
    [JSInvokable]
    public async Task OnFreeLineMovedAsync(int ax, int ay, int bx, int by)
    {
        _freeAx = Math.Clamp(ax, 0, Math.Max(0, _cols - 1));
        _freeAy = Math.Clamp(ay, 0, Math.Max(0, _rows - 1));
        _freeBx = Math.Clamp(bx, 0, Math.Max(0, _cols - 1));
        _freeBy = Math.Clamp(by, 0, Math.Max(0, _rows - 1));

        RefreshSnapshot(rebuildImage: false);
        await InvokeAsync(StateHasChanged);
    }

    private async Task<IJSObjectReference> GetJsModuleAsync()
    {
        // The module is imported once and reused by every registration and by disposal.
        _jsModule ??= await Js.InvokeAsync<IJSObjectReference>(
            "import", "./_content/Zalralix/Components/HeightmapGraphsSection.razor.js");
        return _jsModule;
    }

    /// <summary>
    /// Unsubscribes from the scale service, detaches both drag handlers (either may be bound), then
    /// releases the object reference and the module.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_scaleSubscribed)
            ScaleService.Changed -= OnScaleChanged;
        try
        {
            if (_jsModule != null)
            {
                // Both handlers are detached because either may be bound; errors are swallowed
                // when the host element is already gone.
                await _jsModule.InvokeVoidAsync("unregister", _hostRef);
                await _jsModule.InvokeVoidAsync("unregisterFreeLine", _hostRef);
            }
        }
        catch { /* preview host gone */ }

        // Disposed after the handlers are detached, so no registration is left holding a released
        // reference.
        _objRef?.Dispose();
        _objRef = null;

        if (_jsModule != null)
        {
            await _jsModule.DisposeAsync();
            _jsModule = null;
        }
    }
}
