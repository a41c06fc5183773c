/*
 * Renders an image inspector dialog entirely in code through BuildRenderTree: a toolbar, a
 * zoomable viewport and a hidden SVG filter. OnInitializedAsync works out the base image source
 * and the overlay list once, and the stage shows a spinner until that source is known. Toolbar
 * sliders, buttons and viewport wheel and pointer events only change private fields. The re-render
 * after each event callback turns those fields into the stage's CSS transform, the base image's
 * contrast and the exponent of the SVG gamma filter. The img style and the filter element both use
 * the per-instance _filterId, so the two must always agree on it.
 */
using System.Globalization;
using CorUI;
using CorUI.Controls;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Components;

/// <summary>
/// Image inspector dialog: shows the live photo when a <see cref="BaseFile"/>
/// is given, or the standalone image in <see cref="BaseDataUrl"/>. Measurement
/// images that belong to the same measurement can be laid over it, each
/// toggleable via <see cref="ImageOverlayMenu"/> with its own opacity. The
/// viewport zooms with the mouse wheel and pans by dragging. Gamma / contrast
/// sliders adjust the colour of the base image.
/// </summary>
public class ImageViewerDialog : CorDialog
{
    /// <summary>
    /// Initial size and upper bounds for this dialog, overriding the values inherited from
    /// CorDialog.
    /// </summary>
    override public int Width { get; set; } = 1200;
    override public int Height { get; set; } = 850;
    override public int? MaxWidth { get; set; } = 1800;
    override public int? MaxHeight { get; set; } = 1100;

    [Inject] private IStringLocalizer<Global> L { get; set; } = null!;
    [Inject] private IMediaUrlService MediaUrls { get; set; } = null!;
    [Inject] private IMeasurementService MeasurementService { get; set; } = null!;

    [Parameter] public CompactMeasurement? Measurement { get; set; }
    [Parameter] public FileReference? BaseFile { get; set; }
    [Parameter] public string? BaseDataUrl { get; set; }

    /// <summary>
    /// Root source id of the measurement the launcher belongs to; images
    /// captured on later sessions inherit it and so only overlay views of
    /// that same measurement.
    /// </summary>
    [Parameter] public string? BaseSourceId { get; set; }

    // Distinct SVG filter id for this dialog instance, so several open
    // dialogs never clash on the (document-global) filter element id.
    private readonly string _filterId = "iv-" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Source for the base img. It stays null until OnInitializedAsync assigns it, and while it is
    /// null the stage shows a spinner instead. If neither BaseDataUrl nor BaseFile is set, it never
    /// gets a value.
    /// </summary>
    private string? _baseSrc;
    private List<OverlayOption> _overlays = [];
    /// <summary>
    /// The set of source ids currently shown and the per-source opacities are handed to
    /// ImageOverlayMenu as these same instances. A source with no opacity entry renders fully
    /// opaque, as OpacityOf shows.
    /// </summary>
    private readonly HashSet<string> _active = [];
    private readonly Dictionary<string, double> _opacity = [];
    /// <summary>
    /// Colour factors where 1 leaves the image unchanged. ParsePercent keeps slider input within
    /// 0.2 to 3.0.
    /// </summary>
    private double _gamma = 1, _contrast = 1;

    // Zoom/pan state of the viewport. _scale is the zoom factor of the stage;
    // pan is screen-space pixels applied before the zoom; the last-pointer
    // fields integrate drag deltas while a mouse button is held.
    private double _scale = 1;
    private double _panX, _panY;
    private bool _dragging;
    private double _lastX, _lastY;

    /// <summary>
    /// Sequence numbers are fixed literals per call site so render diffing can match elements
    /// between renders. Gaps between groups are allowed, but any new element needs a number not
    /// used elsewhere.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "viewer");

        // Toolbar: overlay menu, colour sliders, reset / zoom / close buttons.
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "viewer-toolbar");

        // With no overlays the menu is left out entirely, and the toolbar starts with the sliders.
        if (_overlays.Count > 0)
        {
            builder.OpenComponent<ImageOverlayMenu>(4);
            builder.AddComponentParameter(5, "Overlays", _overlays);
            builder.AddComponentParameter(6, "Active", _active);
            builder.AddComponentParameter(7, "Opacity", _opacity);
            // The menu gets the dialog's own collections, and this callback re-renders the dialog,
            // so whatever the menu changes in them reaches the stage.
            builder.AddComponentParameter(8, "OnChanged", EventCallback.Factory.Create(this, StateHasChanged));
            builder.CloseComponent();
        }

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "viewer-adjust");
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "viewer-adjust-label");
        builder.AddContent(14, L["Gamma"].Value);
        builder.CloseElement();
        builder.OpenElement(15, "input");
        builder.AddAttribute(16, "type", "range");
        builder.AddAttribute(17, "min", "20");
        builder.AddAttribute(18, "max", "300");
        builder.AddAttribute(19, "step", "1");
        // Converts the factor back to the slider's percent scale. For example, 1.5 becomes 150,
        // and rounding to int matches the slider step of 1.
        builder.AddAttribute(20, "value", (int)Math.Round(_gamma * 100));
        builder.AddAttribute(21, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SetGamma));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "viewer-adjust");
        builder.OpenElement(24, "span");
        builder.AddAttribute(25, "class", "viewer-adjust-label");
        builder.AddContent(26, L["Contrast"].Value);
        builder.CloseElement();
        builder.OpenElement(27, "input");
        builder.AddAttribute(28, "type", "range");
        builder.AddAttribute(29, "min", "20");
        builder.AddAttribute(30, "max", "300");
        builder.AddAttribute(31, "step", "1");
        builder.AddAttribute(32, "value", (int)Math.Round(_contrast * 100));
        builder.AddAttribute(33, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SetContrast));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(34, "button");
        builder.AddAttribute(35, "type", "button");
        builder.AddAttribute(36, "class", "icon");
        builder.AddAttribute(37, "title", L["Reset"].Value);
        builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetAdjust));
        builder.OpenComponent<LucideIcon>(39);
        builder.AddComponentParameter(40, "Name", "rotate-ccw");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "viewer-toolbar-spacer");
        builder.CloseElement();

        builder.OpenElement(43, "button");
        builder.AddAttribute(44, "type", "button");
        builder.AddAttribute(45, "class", "icon");
        builder.AddAttribute(46, "title", L["Reset zoom"].Value);
        builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetZoom));
        builder.OpenComponent<LucideIcon>(48);
        builder.AddComponentParameter(49, "Name", "scan-search");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(50, "button");
        builder.AddAttribute(51, "type", "button");
        builder.AddAttribute(52, "class", "icon viewer-close");
        builder.AddAttribute(53, "title", L["Close"].Value);
        builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.OpenComponent<LucideIcon>(55);
        builder.AddComponentParameter(56, "Name", "x");
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();

        // Viewport: wheel zoom and drag pan over the stage.
        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "viewer-viewport");
        builder.AddAttribute(62, "onwheel", EventCallback.Factory.Create<WheelEventArgs>(this, OnWheel));
        // Keeps the browser from scrolling the page while the wheel zooms the stage.
        builder.AddEventPreventDefaultAttribute(63, "onwheel", true);
        builder.AddAttribute(64, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, OnPointerDown));
        builder.AddAttribute(65, "onpointermove", EventCallback.Factory.Create<PointerEventArgs>(this, OnPointerMove));
        builder.AddAttribute(66, "onpointerup", EventCallback.Factory.Create<PointerEventArgs>(this, OnPointerUp));
        // Leaving the viewport ends a drag just like releasing the button, so a release outside
        // the viewport does not leave _dragging set.
        builder.AddAttribute(67, "onpointerleave", EventCallback.Factory.Create<PointerEventArgs>(this, OnPointerUp));

        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "viewer-stage");
        // For example, pan (30, -12) and scale 1.21 give "translate(30px, -12px) scale(1.21)". Px
        // and Num use the invariant culture so CSS always sees a dot as the decimal separator.
        builder.AddAttribute(70, "style", $"transform: translate({Px(_panX)}, {Px(_panY)}) scale({Num(_scale)});");

        if (_baseSrc is not null)
        {
            builder.OpenElement(71, "img");
            builder.AddAttribute(72, "class", "viewer-base");
            builder.AddAttribute(73, "src", _baseSrc);
            builder.AddAttribute(74, "alt");
            builder.AddAttribute(75, "draggable", "false");
            // CSS filter functions apply in order, so contrast runs first and the gamma filter
            // found through url(#id) runs on its result. Only the base image gets these
            // adjustments; overlays do not.
            builder.AddAttribute(76, "style", $"filter: contrast({Num(_contrast)}) url(#{_filterId});");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "viewer-loading");
            builder.OpenComponent<Spinner>(79);
            builder.AddComponentParameter(80, "Size", Spinner.SpinnerSize.Large);
            builder.CloseComponent();
            builder.CloseElement();
        }

        // Active overlays are emitted after the base image, in the order of _overlays. Each one's
        // opacity comes from OpacityOf.
        foreach (var overlay in _overlays.Where(o => _active.Contains(o.SourceId)))
        {
            builder.OpenComponent<AsyncImage>(81);
            builder.AddComponentParameter(82, "FileRef", overlay.File);
            builder.AddComponentParameter(83, "Fill", true);
            builder.AddComponentParameter(84, "Style", "opacity: " + Num(OpacityOf(overlay.SourceId)));
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseElement();

        // Hidden SVG gamma filter referenced by the base image's style.
        builder.OpenElement(90, "svg");
        builder.AddAttribute(91, "width", "0");
        builder.AddAttribute(92, "height", "0");
        builder.AddAttribute(93, "class", "viewer-filter-def");
        builder.AddAttribute(94, "aria-hidden", "true");
        builder.OpenElement(95, "filter");
        builder.AddAttribute(96, "id", _filterId);
        // Makes the gamma transfer work on the stored sRGB channel values instead of linearised
        // ones.
        builder.AddAttribute(97, "color-interpolation-filters", "sRGB");
        builder.OpenElement(98, "feComponentTransfer");

        builder.OpenElement(99, "feFuncR");
        builder.AddAttribute(100, "type", "gamma");
        builder.AddAttribute(101, "amplitude", "1");
        // With amplitude 1 and offset 0, each channel becomes C raised to the exponent. Exponent 2
        // maps 0.5 to 0.25, darkening midtones, and exponent 0.5 maps 0.25 to 0.5, lightening
        // them.
        builder.AddAttribute(102, "exponent", Num(_gamma));
        builder.AddAttribute(103, "offset", "0");
        builder.CloseElement();

        builder.OpenElement(104, "feFuncG");
        builder.AddAttribute(105, "type", "gamma");
        builder.AddAttribute(106, "amplitude", "1");
        builder.AddAttribute(107, "exponent", Num(_gamma));
        builder.AddAttribute(108, "offset", "0");
        builder.CloseElement();

        builder.OpenElement(109, "feFuncB");
        builder.AddAttribute(110, "type", "gamma");
        builder.AddAttribute(111, "amplitude", "1");
        builder.AddAttribute(112, "exponent", Num(_gamma));
        builder.AddAttribute(113, "offset", "0");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // The overlay list is worked out once here and is not refreshed if the parameters change
        // later.
        _overlays = ImageOverlays.For(Measurement, BaseSourceId);

        // BaseDataUrl takes precedence; BaseFile is only consulted when no data URL is given.
        if (BaseDataUrl is not null)
        {
            _baseSrc = BaseDataUrl;
        }
        else if (BaseFile is not null)
        {
            var file = BaseFile;
            // The loader is passed as a delegate, so LoadFile runs only if the URL service decides
            // to call it. The file reference is captured in a local first, so the lambda does not
            // read the parameter property later.
            _baseSrc = await MediaUrls.GetOrCreateUrl(file.Id, file.MimeType, () => MeasurementService.LoadFile(file.Id));
            StateHasChanged();
        }
    }

    private double OpacityOf(string sourceId) =>
        _opacity.TryGetValue(sourceId, out var o) ? o : 1;

    /// <summary>
    /// Invariant culture keeps the decimal point a dot, so 1.5 never renders as "1,5" under a
    /// comma-decimal culture.
    /// </summary>
    private static string Num(double value) =>
        value.ToString(CultureInfo.InvariantCulture);

    // Sliders speak in percent so the step range reads naturally: 20 % – 300 %,
    // 100 % neutral (exponent / contrast multiplier of 1).
    private void SetGamma(ChangeEventArgs args) => _gamma = ParsePercent(args, 1);
    private void SetContrast(ChangeEventArgs args) => _contrast = ParsePercent(args, 1);

    /// <summary>
    /// Parses the slider's percent text into a factor. "150" gives 1.5, "10" gives 0.1 and is
    /// clamped up to 0.2, and a null or unparsable value returns the fallback.
    /// </summary>
    private static double ParsePercent(ChangeEventArgs args, double fallback) =>
        double.TryParse(args.Value?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var p)
            ? Math.Clamp(p / 100.0, 0.2, 3.0)
            : fallback;

    /// <summary>
    /// Resets only the colour factors; zoom and pan stay as they are.
    /// </summary>
    private void ResetAdjust() => (_gamma, _contrast) = (1, 1);

    /// <summary>
    /// Restores the untransformed stage; the colour adjustments are not touched.
    /// </summary>
    private void ResetZoom() => (_scale, _panX, _panY) = (1, 0, 0);

    /// <summary>
    /// Wheel zoom: one notch moves the zoom factor by 10 %, symmetric in both
    /// directions (a wheel-up followed by a wheel-down returns to the same
    /// factor). The factor is clamped to 25 %–1000 %.
    /// </summary>
    private void OnWheel(WheelEventArgs args)
    {
        // A negative DeltaY (wheel up) zooms in. Any other value, including 0 from a purely
        // horizontal scroll, zooms out. From 1, two notches up give 1.1 and then 1.21, and at 9.5
        // one notch up gives 10.45, which is clamped to 10.
        var factor = args.DeltaY < 0 ? 1.1 : 1 / 1.1;
        _scale = Math.Clamp(_scale * factor, 0.25, 10);
    }

    private void OnPointerDown(PointerEventArgs args)
    {
        // Only records the start point; the pan itself changes on the following moves.
        _dragging = true;
        (_lastX, _lastY) = (args.ClientX, args.ClientY);
    }

    private void OnPointerMove(PointerEventArgs args)
    {
        if (!_dragging) return;
        // Adds the movement since the last event. For example, _lastX 100 and ClientX 130 add 30
        // px, then 130 becomes the new reference point.
        _panX += args.ClientX - _lastX;
        _panY += args.ClientY - _lastY;
        (_lastX, _lastY) = (args.ClientX, args.ClientY);
    }

    private void OnPointerUp(PointerEventArgs args) => _dragging = false;

    /// <summary>
    /// Formats a pan offset as a CSS pixel length with a dot decimal, e.g. -12.5 becomes "-12.5px".
    /// </summary>
    private static string Px(double value) =>
        value.ToString(CultureInfo.InvariantCulture) + "px";
}
