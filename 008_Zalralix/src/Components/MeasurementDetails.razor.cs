/*
 * Shows one compact measurement as a set of tabbed detail panels. When the bundle id or
 * measurement identifier changes, OnParametersSetAsync cancels any earlier load, computes graph
 * data on a background thread, fetches the bundle and builds the tab list from the data the
 * measurement actually carries. BuildRenderTree shows a spinner until that finishes, then a
 * sidebar layout or a tab strip depending on Chrome; both hand the selected label to DetailPanels,
 * which mounts only tabs already visited and hides the inactive ones. The selected tab is two-way
 * bound through SelectedTab and SelectedTabChanged, so the parent owns it and may be told to
 * change it.
 */
using CorUI.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Zalralix.Services;
using Zalralix.Services.Gloss;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using InfiniLore.Lucide;

namespace Zalralix.Components
{
    /// <summary>
    /// Disposal cancels a load still in progress, so its remaining cancellation checks return
    /// before touching component state.
    /// </summary>
    public class MeasurementDetails : ComponentBase, IDisposable
    {
        /// <summary>
        /// BundleId and Measurement.Identifier together decide when a reload happens; with either
        /// missing nothing is loaded and Loading stays as it was.
        /// </summary>
        [Parameter] public string BundleId { get; set; }
        [Parameter] public CompactMeasurement Measurement { get; set; }

        [Inject] private IMeasurementService MeasurementService { get; set; }
        [Inject] private IGraphService GraphService { get; set; }
        [Inject] private IStringLocalizer<Global> L { get; set; }

        /// <summary>
        /// Set by the parent; OnParametersSetAsync replaces it with the first tab, and notifies the
        /// parent, whenever it names no tab in the current list.
        /// </summary>
        [Parameter] public string SelectedTab { get; set; }
        [Parameter] public EventCallback<string> SelectedTabChanged { get; set; }

        [Parameter] public DetailsChrome Chrome { get; set; }

        [Parameter] public string Title { get; set; }
        /// <summary>
        /// The tab label doubles as its localization key, so the subtitle is the translated name of
        /// the selected tab.
        /// </summary>
        private string Subtitle => SelectedTab != null ? L[SelectedTab] : null;

        private Graphs GraphsData { get; set; }
        private MeasurementBundle Bundle { get; set; }

        /// <summary>
        /// Labels in display order; each one is also a localization key and the case label
        /// DetailPanels switches on. It is replaced as a whole once a load completes.
        /// </summary>
        private List<string> Tabs { get; set; } = [];
        private List<ImageTab> ImageTabs { get; set; } = [];
        /// <summary>
        /// Starts true so the first render shows the spinner rather than an empty view.
        /// </summary>
        private bool Loading { get; set; } = true;

        /// <summary>
        /// Heightmap tabs keyed by tab label, each with the descriptor that its
        /// <see cref="HeightmapTabSection"/> renders.
        /// </summary>
        private readonly Dictionary<string, HeightmapMetricDescriptor> _heightmapTabs = [];

        /// <summary>
        /// Only labels present in the current Tabs are recorded, so a selection left over from a
        /// previous measurement never mounts a panel.
        /// </summary>
        private void TrackVisitedTab()
        {
            if (SelectedTab != null && Tabs.Contains(SelectedTab))
            {
                _visitedTabs.Add(SelectedTab);
            }
        }

        // Tabs that have been shown at least once; their panels stay mounted afterwards so returning to one
        // doesn't rebuild its chart, image or spectrum.
        private readonly HashSet<string> _visitedTabs = new();

        /// <summary>
        /// Recorded before the first await, so a second parameter set with the same values during a
        /// load counts as unchanged and starts no second load.
        /// </summary>
        private string _loadedBundleId;
        private string _loadedMeasurementId;

        // Cancels the in-flight graph computation when the measurement changes (or the
        // component is disposed), so the background task stops doing useless work.
        private CancellationTokenSource _cancellationTokenSource;

        protected override async Task OnParametersSetAsync()
        {
            // Without both inputs the previous state, including any earlier tabs, is left
            // untouched.
            if (Measurement == null || string.IsNullOrEmpty(BundleId))
            {
                return;
            }

            // For example, the same bundle with a different measurement identifier still counts as
            // a change and triggers a full reload.
            var hasChanged = _loadedBundleId != BundleId || _loadedMeasurementId != Measurement.Identifier;

            if (!hasChanged)
            {
                // Unchanged inputs mean only the selected tab may have moved, such as after the
                // parent handled SelectedTabChanged; recording it lets its panel mount.
                TrackVisitedTab();
                return;
            }

            // Panels of the previous measurement are dropped, so no hidden panel keeps showing
            // stale data.
            _visitedTabs.Clear();

            // The previous load holds a token from this source; cancelling it makes that load
            // return at its next check instead of overwriting the state prepared below.
            if (_cancellationTokenSource != null)
            {
                await _cancellationTokenSource.CancelAsync();
                _cancellationTokenSource.Dispose();
            }
            _cancellationTokenSource = new CancellationTokenSource();
            var ct = _cancellationTokenSource.Token;
            // Captured so the background work and every later check use the measurement this call
            // started with, even if the parameter changes across an await.
            var measurement = Measurement;

            // Reset before the first await; Blazor renders at that await, so the spinner appears
            // instead of the old tabs.
            Tabs.Clear();
            ImageTabs.Clear();
            Loading = true;
            _loadedBundleId = BundleId;
            _loadedMeasurementId = measurement.Identifier;

            try
            {
                // Compute off the UI thread so the page (loading spinner, etc.) stays responsive
                // for large measurement points. Marshalling back to the UI thread happens after
                // the await.
                var graphsData = await Task.Run(
                    () => GraphService.CalculateAesthetixHistogramDataFromRaw(measurement), ct);

                // A newer measurement may have arrived while we were computing; bail out rather
                // than overwriting its state.
                if (ct.IsCancellationRequested)
                {
                    return;
                }

                // Assignment must happen on the UI thread.
                GraphsData = graphsData;
                // The bundle is fetched after the graphs, so cancellation is checked again once it
                // arrives.
                var bundle = await MeasurementService.GetMeasurementBundle(BundleId);
                if (ct.IsCancellationRequested)
                {
                    return;
                }

                Bundle = bundle;

                // Data is always first, so a completed load never has an empty list and the
                // fallback selection is Data.
                var tabs = new List<string> { "Data" };

                var spectrumCoords = SpectrumData.Read(measurement);
                // A null result makes the lifted comparison false; a spectrum needs at least two
                // points to get its tab.
                if (spectrumCoords?.Count > 1)
                {
                    tabs.Add("Spectrum");
                }

                if (SpectralImageSection.Offers(measurement))
                {
                    tabs.Add("Spectral Image");
                    tabs.Add("Colour Distribution");
                }

                // AesthetiX histograms — the area, visibility, hue and brightness views are
                // offered together whenever area histogram data is present.
                if (graphsData?.LedAreaHistogramData.Count > 0)
                {
                    tabs.Add("Area Histogram");
                    tabs.Add("Visibility Histogram");
                    tabs.Add("Hue Histogram");
                    tabs.Add("Brightness Histogram");
                }

                // Each scratch histogram gets its own tab; a null graphsData makes these
                // conditions false rather than throwing.
                if (graphsData?.ScratchLengthHistogramData.Count > 0)
                {
                    tabs.Add("Scratch Lengths");
                }

                if (graphsData?.ScratchVisibilityHistogramData.Count > 0)
                {
                    tabs.Add("Scratch Visibility");
                }

                // One tab per heightmap family the bundle carries, offered only when the
                // measurement holds the data its surface plot is drawn from.
                _heightmapTabs.Clear();
                // The dictionary is filled alongside the list, so GetHeightmapTab can later turn a
                // label back into the descriptor it renders.
                foreach (var family in HeightmapMetricConvention.DescribeBundle(Bundle))
                {
                    if (GlossCompactMeasurementParser.HasPlot3DSource(measurement, family.MetricId))
                    {
                        _heightmapTabs[family.TabLabel] = family;
                        tabs.Add(family.TabLabel);
                    }
                }

                // Assigned straight to the property, because GetImageTab and TabIcon look labels
                // up in it; image tabs follow the heightmap tabs in order.
                ImageTabs = ImageTabBuilder.Build(measurement);
                tabs.AddRange(ImageTabs.Select(imageTab => imageTab.Label));

                // The history tab appears when the measurement carries provenance fields
                // or history entries.
                if (ProvenanceFields.HasAny(measurement) || measurement.History.Count > 0)
                {
                    // History is always the last tab when present.
                    tabs.Add("History");
                }

                // This is the last cancellation check, covering the tab building. The new list is
                // only published if no newer measurement has arrived in the meantime.
                if (ct.IsCancellationRequested)
                {
                    return;
                }

                // Published only after the final cancellation check, so a superseded load never
                // replaces a newer list.
                Tabs = tabs;
                // For example, moving from a measurement that had a Spectrum tab to one without it
                // while Spectrum is selected sets the selection to Data and tells the parent.
                if (SelectedTab == null || !Tabs.Contains(SelectedTab))
                {
                    SelectedTab = Tabs.FirstOrDefault();
                    await SelectedTabChanged.InvokeAsync(SelectedTab);
                }

                // Marks the selected tab visited so its panel is mounted in the first render after
                // loading.
                TrackVisitedTab();

                // Loading stays true if any cancellation check returned early, so the spinner
                // remains until the superseding call finishes.
                Loading = false;
            }
            catch (OperationCanceledException)
            {
                // A newer measurement superseded this one; nothing to do.
            }
        }

        /// <summary>
        /// Used by the sidebar buttons; the local value is set first so the next render reflects
        /// the click before the parent passes the value back.
        /// </summary>
        private async Task SelectTab(string tab)
        {
            SelectedTab = tab;
            TrackVisitedTab();
            await SelectedTabChanged.InvokeAsync(tab);
        }

        /// <summary>
        /// Fixed labels are matched first, then heightmap tabs before image tabs, so a label
        /// present in both shows the box icon. Histograms, History and any other label fall through
        /// to chart-column.
        /// </summary>
        private string TabIcon(string tab) => tab switch
        {
            "Data" => "table-properties",
            "Spectrum" => "chart-spline",
            "Spectral Image" => "crosshair",
            "Colour Distribution" => "chart-scatter",
            _ when GetHeightmapTab(tab) != null => "box",
            _ when GetImageTab(tab) != null => "image",
            _ => "chart-column",
        };

        private ImageTab GetImageTab(string label) =>
            ImageTabs.FirstOrDefault(t => t.Label == label);

        /// <summary>
        /// The null guard is needed because Dictionary.TryGetValue throws on a null key.
        /// </summary>
        private HeightmapMetricDescriptor GetHeightmapTab(string label) =>
            label != null && _heightmapTabs.TryGetValue(label, out var descriptor) ? descriptor : null;

        public void Dispose()
        {
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
        }

        /// <summary>
        /// Sequence numbers are fixed constants per call site, as the render-tree diff requires;
        /// nested fragments start their own numbering from zero.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // While a load is pending or was superseded, only the spinner is rendered.
            if (Loading)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "loading-container");
                builder.OpenComponent<Spinner>(2);
                builder.AddComponentParameter(3, "Size", Spinner.SpinnerSize.Large);
                builder.CloseComponent();
                builder.CloseElement();
                return;
            }

            if (Tabs.Count == 0)
            {
                return;
            }

            // Sidebar chrome pairs a navigation list with a Page holding title and subtitle; any
            // other Chrome value gets the tab strip below.
            if (Chrome == DetailsChrome.Sidebar)
            {
                builder.OpenComponent<NavigationSplitView>(4);
                builder.AddComponentParameter(5, "PrimarySidebarLabel", L["Show or hide the sidebar"].Value);
                builder.AddComponentParameter(6, "SecondarySidebarLabel", L["Show or hide the sidebar"].Value);
                builder.AddComponentParameter(7, "PrimaryStorageKey", "MeasurementDetailsSidebar");
                builder.AddComponentParameter(8, "PrimarySidebarInitialWidth", (float?)230f);
                builder.AddComponentParameter(9, "PrimarySidebarMinWidth", 180f);
                builder.AddComponentParameter(10, "PrimarySidebarMaxWidth", 360f);
                builder.AddComponentParameter(11, "PrimarySidebar", (RenderFragment)SidebarNavigation);
                builder.AddComponentParameter(12, "Content", (RenderFragment)(content =>
                {
                    content.OpenComponent<Page>(0);
                    content.AddComponentParameter(1, "Title", Title);
                    content.AddComponentParameter(2, "TitleIcon", "microscope");
                    content.AddComponentParameter(3, "Subtitle", Subtitle);
                    // The page content is rebuilt from SelectedTab on every render, so it follows
                    // SelectTab immediately.
                    content.AddComponentParameter(4, "Content", (RenderFragment)(page => page.AddContent(0, DetailPanels(SelectedTab))));
                    content.CloseComponent();
                }));
                builder.CloseComponent();
                return;
            }

            builder.OpenComponent<TabbedView<string>>(13);
            builder.AddComponentParameter(14, "Items", Tabs);
            builder.AddComponentParameter(15, "SelectedItem", SelectedTab);
            // Selection from the tab strip goes straight to the parent's callback without updating
            // SelectedTab here; the new value comes back as a parameter, and the unchanged path of
            // OnParametersSetAsync then records the visit.
            builder.AddComponentParameter(16, "SelectedItemChanged", EventCallback.Factory.Create<string>(this, SelectedTabChanged));
            // Headers show the localized label, while the label itself stays the item value.
            builder.AddComponentParameter(17, "HeaderTemplate", (RenderFragment<string>)(tab => label => label.AddContent(0, L[tab].Value)));
            builder.AddComponentParameter(18, "ContentTemplate", (RenderFragment<string>)(selectedTab => panel => panel.AddContent(0, DetailPanels(selectedTab))));
            builder.CloseComponent();
        }

        /// <summary>
        /// One button per tab, marked active when it matches SelectedTab.
        /// </summary>
        private void SidebarNavigation(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "nav");
            builder.AddAttribute(1, "class", "details-nav");
            foreach (var tab in Tabs)
            {
                builder.OpenComponent<NavigationButton>(2);
                builder.AddComponentParameter(3, "Active", tab == SelectedTab);
                // foreach gives each iteration its own tab variable, so every button's lambda
                // selects its own tab.
                builder.AddComponentParameter(4, "Click", EventCallback.Factory.Create(this, () => SelectTab(tab)));
                builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(button =>
                {
                    button.OpenComponent<LucideIcon>(0);
                    button.AddComponentParameter(1, "Name", TabIcon(tab));
                    button.AddComponentParameter(2, "Size", 16);
                    button.CloseComponent();
                    button.OpenElement(3, "span");
                    button.AddContent(4, L[tab].Value);
                    button.CloseElement();
                }));
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Only visited tabs are emitted, and inactive ones get the hidden class instead of being
        /// removed, so a chart, image or spectrum keeps its state when its tab is reopened.
        /// </summary>
        private RenderFragment DetailPanels(string activeTab) => builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "details-panels");
            foreach (var tab in Tabs.Where(_visitedTabs.Contains))
            {
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", tab == activeTab ? "tab-panel" : "tab-panel-hidden");
                // Keying by label keeps each panel bound to its tab when other tabs are added or
                // removed.
                builder.SetKey(tab);
                switch (tab)
                {
                    case "Data":
                        builder.OpenComponent<MeasurementDataSection>(4);
                        builder.AddComponentParameter(5, "Measurement", Measurement);
                        builder.AddComponentParameter(6, "Bundle", Bundle);
                        builder.CloseComponent();
                        break;
                    case "Spectrum":
                        builder.OpenComponent<SpectrumSection>(7);
                        builder.AddComponentParameter(8, "Measurement", Measurement);
                        builder.CloseComponent();
                        break;
                    case "Spectral Image":
                        builder.OpenComponent<SpectralImageSection>(9);
                        builder.AddComponentParameter(10, "Measurement", Measurement);
                        builder.CloseComponent();
                        break;
                    case "Colour Distribution":
                        builder.OpenComponent<ColourDistributionSection>(11);
                        builder.AddComponentParameter(12, "Measurement", Measurement);
                        builder.CloseComponent();
                        break;
                    case "History":
                        builder.OpenComponent<MeasurementHistorySection>(13);
                        builder.AddComponentParameter(14, "Measurement", Measurement);
                        builder.AddComponentParameter(15, "Bundle", Bundle);
                        builder.CloseComponent();
                        break;
                    case "Area Histogram":
                        builder.OpenComponent<HistogramGraph>(16);
                        // GraphsData is non-null here, because the histogram tabs are only added
                        // when the computed data held entries.
                        builder.AddComponentParameter(17, "GraphCoordinates", GraphsData.LedAreaHistogramData);
                        builder.CloseComponent();
                        break;
                    case "Visibility Histogram":
                        builder.OpenComponent<HistogramGraph>(18);
                        builder.AddComponentParameter(19, "GraphCoordinates", GraphsData.LedVisibilityHistogramData);
                        builder.CloseComponent();
                        break;
                    case "Hue Histogram":
                        // The hue data is drawn twice, as a spider graph and a histogram, inside
                        // one wrapper.
                        builder.OpenElement(20, "div");
                        builder.AddAttribute(21, "class", "multiple-charts");
                        builder.OpenComponent<HueSpiderGraph>(22);
                        builder.AddComponentParameter(23, "GraphCoordinates", GraphsData.LedHueHistogramData);
                        builder.CloseComponent();
                        builder.OpenComponent<HistogramGraph>(24);
                        builder.AddComponentParameter(25, "GraphCoordinates", GraphsData.LedHueHistogramData);
                        builder.CloseComponent();
                        builder.CloseElement();
                        break;
                    case "Brightness Histogram":
                        builder.OpenComponent<HistogramGraph>(26);
                        builder.AddComponentParameter(27, "GraphCoordinates", GraphsData.LedBrightnessHistogramData);
                        builder.CloseComponent();
                        break;
                    case "Scratch Lengths":
                        builder.OpenComponent<HistogramGraph>(28);
                        builder.AddComponentParameter(29, "GraphCoordinates", GraphsData.ScratchLengthHistogramData);
                        builder.CloseComponent();
                        break;
                    case "Scratch Visibility":
                        builder.OpenComponent<HistogramGraph>(30);
                        builder.AddComponentParameter(31, "GraphCoordinates", GraphsData.ScratchVisibilityHistogramData);
                        builder.CloseComponent();
                        break;
                    default:
                        {
                            // A label that is not fixed is resolved as a heightmap first, then as
                            // an image tab; if neither matches, the panel is left empty.
                            var heightmap = GetHeightmapTab(tab);
                            if (heightmap != null)
                            {
                                builder.OpenComponent<HeightmapTabSection>(32);
                                builder.AddComponentParameter(33, "Measurement", Measurement);
                                builder.AddComponentParameter(34, "Descriptor", heightmap);
                                // Keying by measurement identifier and metric id gives a new
                                // measurement or metric a fresh component instance instead of
                                // reusing the previous one.
                                builder.SetKey((Measurement?.Identifier, heightmap.MetricId));
                                builder.CloseComponent();
                                break;
                            }
                            var imageTab = GetImageTab(tab);
                            if (imageTab != null)
                            {
                                builder.OpenComponent<ImageTabContent>(35);
                                builder.AddComponentParameter(36, "Tab", imageTab);
                                builder.AddComponentParameter(37, "Measurement", Measurement);
                                // The same keying for image tabs ties each component instance to
                                // one measurement and label.
                                builder.SetKey((Measurement?.Identifier, tab));
                                builder.CloseComponent();
                            }
                            break;
                        }
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        };
    }
}
