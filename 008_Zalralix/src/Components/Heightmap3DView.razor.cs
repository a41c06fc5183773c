/*
 * Renders a height field as an interactive 3D surface by driving a JavaScript module through
 * interop. The component draws a host div and a settings menu; after each render it imports the
 * module and sends a downsampled height payload, but only when the plot, palette or scale changed.
 * Cut parameters from the host are mapped onto the downsampled grid and sent either inside that
 * payload or alone through updateCut. Panel controls update private fields and push only the
 * affected setting, while every full render re-sends all settings. JS calls back with light-gizmo
 * moves and camera changes, and the camera is stored under one preferences key.
 */
using System.Globalization;
using CorUI.Controls;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Zalralix.Services;
using Zalralix.Services.Gloss;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Components;

/// <summary>
/// Interactive 3D surface view of a <see cref="GlossPlot3DData"/> height field. Requirements:
/// <list type="bullet">
/// <item><description>The parent supplies the <b>view space</b>: this renders into <c>div.heightmap-3d</c>, which fills whatever flex box it's placed in.</description></item>
/// <item><description>Converted height data (downsampled to ≤ 256 patches/axis) goes over as one payload. Later changes (shading mode = flat/phong/pbr/texture, height slider, light) go as targeted JS calls, never a reconversion.</description></item>
/// <item><description>The cross-section cut is sent along with the payload and updated on its own when only the cut changes.</description></item>
/// </list>
/// </summary>
public class Heightmap3DView : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Invariant culture is used for slider values, parsed input and the stored camera string, so
    /// decimals always use '.' whatever the user's locale.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Caps the sample count per axis after downsampling, and GridShape derives its strides from
    /// it: 1000 raw columns give stride 4 and 250 columns, while 256 columns keep stride 1.
    /// </summary>
    const int MaxGridDimension = 256;

    /// <summary>
    /// The order of this array is the order of the shading buttons in the settings panel.
    /// </summary>
    static readonly ShadingMode[] AllShadingModes = [ShadingMode.Flat, ShadingMode.Phong, ShadingMode.Pbr, ShadingMode.Texture];

    private enum ShadingMode
    {
        Flat,
        Phong,
        Pbr,
        Texture,
    }

    [Parameter, EditorRequired] public GlossPlot3DData Plot { get; set; } = default!;
    [Parameter] public string ZAxisName { get; set; } = "Z";

    // When the whole measurement is available, it supplies the texture sources (light map / color image).
    [Parameter] public CompactMeasurement? Measurement { get; set; }

    // Shared cross-section state from the host; mirrored as a cut in the 3D scene.
    [Parameter] public bool ShowCut { get; set; }
    [Parameter] public int CutX { get; set; }
    [Parameter] public int CutY { get; set; }
    [Parameter] public bool HorizontalSlice { get; set; }

    // Arbitrary cut line between two free grid points.
    [Parameter] public bool FreeCut { get; set; }
    [Parameter] public int FreeAx { get; set; }
    [Parameter] public int FreeAy { get; set; }
    [Parameter] public int FreeBx { get; set; }
    [Parameter] public int FreeBy { get; set; }

    // The cut arguments above are in raw grid coordinates; the plot may have a different size and is
    // downsampled to patch size (GridShape), so the conversion uses the grid the cut came from.
    [Parameter] public int CutGridColumns { get; set; }
    [Parameter] public int CutGridRows { get; set; }

    // Legend / color range.
    [Parameter] public HeightmapScale? Scale { get; set; }
    [Parameter] public HeightmapPalette Palette { get; set; } = HeightmapPalette.Rainbow;

    // Optional content laid over the 3D view.
    [Parameter] public RenderFragment? Overlay { get; set; }

    /// <summary>
    /// Holds the cut parameters as they were last sent to JS. OnAfterRenderAsync compares the whole
    /// tuple to decide whether an updateCut call is needed. It is assigned only after a send
    /// succeeds, so a failed interop call is retried on the next render.
    /// </summary>
    private (bool ShowCut, bool HorizontalSlice, int CutX, int CutY, bool FreeCut, int FreeAx, int FreeAy, int FreeBx, int FreeBy)
        _renderedCut = (false, false, -1, -1, false, -1, -1, -1, -1);

    /// <summary>
    /// The slider is mapped exponentially around 50, so equal slider steps scale the height by
    /// equal ratios: 75 gives 20^0.5 ≈ 4.47 and 25 gives ≈ 0.22.
    /// </summary>
    double ZFactor => Math.Pow(20, (_zSlider - 50) / 50.0); // 1/20 .. 20, default 1

    private ElementReference _hostRef;
    private IJSObjectReference? _jsModule;
    private DotNetObjectReference<Heightmap3DView>? _objRef;
    /// <summary>
    /// These three fields snapshot the inputs of the last successful full render. They stay null
    /// until then, so a render that failed before completing is attempted again.
    /// </summary>
    private HeightmapPalette? _renderedPalette;
    /// <summary>
    /// The plot is compared by reference, so a new instance triggers a full rebuild even if its
    /// contents are identical, while changes made inside the same instance do not.
    /// </summary>
    private GlossPlot3DData? _renderedPlot;
    private HeightmapScale? _renderedScale;
    private ShadingMode _shading = ShadingMode.Flat;
    private double _roughness = 0.6, _metalness = 0.1;
    private bool _textureLit = true;        // texture shading: unlit vs. lit
    /// <summary>
    /// The defaults are a neutral height factor (slider 50 → 1×) and light from 45° azimuth and 45°
    /// elevation.
    /// </summary>
    private int _zSlider = 50, _azimuth = 45, _elevation = 45;
    private double _intensity = 1.0;
    private bool _lightHomogeneous;
    private bool _showGizmo;

    [Inject] private IViewPreferencesService Preferences { get; set; } = default!; // 3D camera

    const string CameraPreferenceKey = "Heightmap3D.Camera"; // camera position xyz + target xyz, ';'-separated

    // Labelled axis ticks: along the two horizontal axes and the height axis.
    const int LateralTickCount = 6, HeightTickCount = 7;

    [Inject] private IMediaUrlService MediaUrls { get; set; } = default!;   // texture source bytes
    [Inject] private IMeasurementService MeasurementService { get; set; } = default!;

    /// <summary>
    /// Filled in OnParametersSet from Measurement; each entry becomes one button in the Texture
    /// group.
    /// </summary>
    private List<OverlayOption> _textureSources = [];
    private string? _selectedTextureId;
    /// <summary>
    /// An entry is added only when a non-null data URL comes back, and entries are never removed
    /// while the component lives.
    /// </summary>
    private readonly Dictionary<string, string> _textureCache = [];         // source id → data URL

    [Inject] private IStringLocalizer<Global> L { get; set; } = default!;

    /// <summary>
    /// Builds the fixed shell: the host div captured into _hostRef for every JS call, the optional
    /// overlay, the reset button and the settings menu. The sequence numbers are literals, so
    /// Blazor's diff can line up the conditional overlay block from one render to the next.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "heightmap-3d-wrap");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "heightmap-3d");
        // The element reference is only usable after rendering, which is why all JS work happens
        // in OnAfterRenderAsync and not here.
        builder.AddElementReferenceCapture(4, reference => _hostRef = reference);
        builder.CloseElement();

        if (Overlay is not null)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "heightmap-3d-overlay");
            builder.AddContent(7, Overlay);
            builder.CloseElement();
        }

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "heightmap-3d-controls");

        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "type", "button");
        builder.AddAttribute(12, "class", "icon");
        builder.AddAttribute(13, "title", L["Reset view"].Value);
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetCamera));
        RenderIcon(builder, 15, "rotate-ccw");
        builder.CloseElement();

        builder.OpenComponent<Menu>(16);
        builder.AddComponentParameter(17, "IconButton", true);
        // CloseOnClick is false so the panel stays open while its sliders and buttons are being
        // used.
        builder.AddComponentParameter(18, "CloseOnClick", false);
        builder.AddAttribute(19, "MenuButton", (RenderFragment)RenderMenuButton);
        builder.AddAttribute(20, "MenuContent", (RenderFragment)RenderSettingsPanel);
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderMenuButton(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "icon");
        builder.AddAttribute(2, "title", L["3D settings"].Value);
        RenderIcon(builder, 3, "settings-2");
        builder.CloseElement();
    }

    /// <summary>
    /// The panel is redrawn from the private fields on every render, so group visibility follows
    /// the current shading mode and lighting choice.
    /// </summary>
    private void RenderSettingsPanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "hm3d-panel");

        // Shading mode
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "hm3d-group");
        RenderGroupLabel(builder, 4, L["Shading"]);
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "hm3d-btnrow");
        // Every shading button uses sequence 7; each one is wrapped in its own region by
        // RenderToggleButton, which keeps the repeated literal from clashing.
        foreach (var mode in AllShadingModes)
            RenderToggleButton(builder, 7, _shading == mode, ShadingLabel(mode), () => SetShadingModeAsync(mode));
        builder.CloseElement();
        builder.CloseElement();

        // Texture source
        if (_shading == ShadingMode.Texture)
        {
            // This group appears only in Texture mode; with no texture sources it shows a dash
            // where the buttons would be.
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "hm3d-group");
            RenderGroupLabel(builder, 10, L["Texture"]);
            if (_textureSources.Count == 0)
            {
                builder.AddMarkupContent(11, "<span class=\"hm3d-hint\">–</span>");
            }
            else
            {
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "hm3d-btnrow");
                foreach (var source in _textureSources)
                    RenderToggleButton(builder, 14, _selectedTextureId == source.SourceId, L[source.LabelKey], () => SelectTextureAsync(source.SourceId));
                builder.CloseElement();
            }
            RenderCheck(builder, 15, _textureLit, OnTextureLitChangedAsync, L["Lit"]);
            builder.CloseElement();
        }

        // Material
        if (_shading == ShadingMode.Pbr || _shading == ShadingMode.Texture && _textureLit)
        {
            // && binds tighter than ||, so the material sliders show for PBR, and for Texture only
            // when Lit is checked.
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "hm3d-group");
            RenderSlider(builder, 18, L["Roughness"], _roughness.ToString("0.00", Inv), "0", "1", "0.05", _roughness.ToString(Inv), OnRoughnessChangedAsync);
            RenderSlider(builder, 19, L["Metalness"], _metalness.ToString("0.00", Inv), "0", "1", "0.05", _metalness.ToString(Inv), OnMetalnessChangedAsync);
            builder.CloseElement();
        }

        // Height exaggeration
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "hm3d-group");
        // The label shows the derived factor (slider 50 → "1.0×"), while the input's value stays
        // the raw 0–100 slider position.
        RenderSlider(builder, 22, L["Height factor"], ZFactor.ToString("0.0", Inv) + "×", "0", "100", "1", _zSlider.ToString(Inv), OnHeightChangedAsync);
        builder.CloseElement();

        // Lighting
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "hm3d-group");
        RenderGroupLabel(builder, 25, L["Lighting"]);
        RenderCheck(builder, 26, _lightHomogeneous, OnHomogeneousChangedAsync, L["Homogeneous"]);
        if (!_lightHomogeneous)
        {
            // Under homogeneous lighting the direction sliders and the gizmo toggle are hidden,
            // but their values are kept and still sent by ApplyLightAsync.
            RenderSlider(builder, 27, L["Azimuth"], _azimuth + "°", "0", "360", "5", _azimuth.ToString(Inv), OnAzimuthChangedAsync);
            // The elevation range starts at 5° rather than 0°.
            RenderSlider(builder, 28, L["Elevation"], _elevation + "°", "5", "90", "5", _elevation.ToString(Inv), OnElevationChangedAsync);
            RenderCheck(builder, 29, _showGizmo, OnShowGizmoChangedAsync, L["Light source"]);
        }
        RenderSlider(builder, 30, L["Intensity"], _intensity.ToString("0.0", Inv), "0", "2", "0.1", _intensity.ToString(Inv), OnIntensityChangedAsync);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Each helper opens a region, which gives it its own sequence numbering, so its inner 0..n
    /// literals do not collide with the caller's numbers.
    /// </summary>
    private static void RenderIcon(RenderTreeBuilder builder, int sequence, string name)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<LucideIcon>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void RenderGroupLabel(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "hm3d-label");
        builder.AddContent(2, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderToggleButton(RenderTreeBuilder builder, int sequence, bool active, string text, Func<Task> onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "icon heightmap-hdr-btn " + (active ? "active" : ""));
        // The callback wraps a lambda created per loop iteration, so each button calls back with
        // its own mode or source id.
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddContent(4, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderCheck(RenderTreeBuilder builder, int sequence, bool isChecked, Func<ChangeEventArgs, Task> onChange, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "hm3d-check");
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "type", "checkbox");
        builder.AddAttribute(4, "checked", isChecked);
        builder.AddAttribute(5, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, onChange));
        builder.CloseElement();
        builder.OpenElement(6, "span");
        builder.AddContent(7, text);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderSlider(RenderTreeBuilder builder, int sequence, string text, string shownValue,
        string min, string max, string step, string value, Func<ChangeEventArgs, Task> onInput)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "hm3d-slider");
        builder.OpenElement(2, "span");
        builder.AddContent(3, text);
        builder.AddContent(4, " ");
        builder.OpenElement(5, "em");
        builder.AddContent(6, shownValue);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "type", "range");
        builder.AddAttribute(9, "min", min);
        builder.AddAttribute(10, "max", max);
        builder.AddAttribute(11, "step", step);
        builder.AddAttribute(12, "value", value);
        // oninput fires continuously while the thumb is dragged, so every intermediate position
        // causes a handler call and an interop call.
        builder.AddAttribute(13, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, onInput));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The localized labels are shown on the buttons; the enum name is used only as a fallback for
    /// an unlisted value.
    /// </summary>
    private string ShadingLabel(ShadingMode mode) => mode switch
    {
        ShadingMode.Flat => L["Flat shading"],
        ShadingMode.Phong => L["Phong"],
        ShadingMode.Pbr => L["PBR"],
        ShadingMode.Texture => L["Texture"],
        _ => mode.ToString(),
    };

    /// <summary>
    /// These tokens are the mode strings passed to setShading; any unlisted value falls back to
    /// "flat".
    /// </summary>
    private static string ModeToken(ShadingMode mode) => mode switch
    {
        ShadingMode.Flat => "flat",
        ShadingMode.Phong => "phong",
        ShadingMode.Pbr => "pbr",
        ShadingMode.Texture => "texture",
        _ => "flat",
    };

    /// <summary>
    /// Texture sources are built the first time a Measurement is present. A later Measurement does
    /// not rebuild a non-empty list, but an empty result is retried on each parameter update.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (Measurement is not null && _textureSources.Count == 0)
        {
            _textureSources = ImageOverlays.TextureSourcesFor(Measurement);
            // ??= keeps a selection that already exists; otherwise it picks the first source, or
            // null when the list is empty.
            _selectedTextureId ??= _textureSources.FirstOrDefault()?.SourceId;
        }
    }
    [Inject] private IJSRuntime Js { get; set; } = default!;

    /// <summary>
    /// Chooses between three paths after each render: nothing when inputs are unchanged, a full
    /// payload rebuild with every setting re-applied, or a cut-only update. All exceptions are
    /// swallowed, and the snapshot fields are left untouched on failure.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        var cut = (ShowCut, HorizontalSlice, CutX, CutY, FreeCut, FreeAx, FreeAy, FreeBx, FreeBy);

        // OnAfterRenderAsync can fire more than once for a single change (the component's own
        // re-render plus a host re-render). Same plot + same palette + same scale means nothing in
        // the renderer changed: skip the full rebuild.
        var needsFullRender = firstRender || _renderedPalette != Palette || !ReferenceEquals(_renderedPlot, Plot)
            || _renderedScale != Scale;

        // Tuple equality compares all nine members, so a change in any single cut parameter counts
        // as a cut change.
        var cutChanged = _renderedCut != cut;

        if (!needsFullRender && !cutChanged)
            return;

        try
        {
            // The module is imported once and reused; until it exists, CallJsAsync does nothing.
            _jsModule ??= await Js.InvokeAsync<IJSObjectReference>("import", "./_content/Zalralix/Components/Heightmap3DView.razor.js");

            if (needsFullRender)
            {
                // The payload already carries the cut, so the full-render branch needs no separate
                // updateCut even when the cut also changed.
                await _jsModule.InvokeVoidAsync("render", _hostRef, BuildDownsampledPayload());
                _renderedPalette = Palette;
                _renderedPlot = Plot;
                _renderedScale = Scale;
                // The .NET reference is created once and handed over again after each full render,
                // letting JS report light moves back to OnLightMovedAsync.
                _objRef ??= DotNetObjectReference.Create(this);
                await _jsModule.InvokeVoidAsync("setLightCallback", _hostRef, _objRef);

                // The saved camera is applied only on the first render; SavedCamera returns null
                // when nothing valid is stored.
                if (firstRender)
                    await _jsModule.InvokeVoidAsync("initCamera", _hostRef, SavedCamera());

                // Pushes the shading, height factor, light and, in Texture mode, the texture held
                // in the fields, so the rebuilt scene matches the panel.
                await ApplyAllSettingsAsync();
            }
            else
            {
                await _jsModule.InvokeVoidAsync("updateCut", _hostRef, BuildCut());
            }

            _renderedCut = cut;
        }
        catch
        {
            // user navigated away mid-flight or JS interop torn down during dispose
        }
    }

    /// <summary>
    /// Every JS function takes the host element first, so it is prepended here. Calls made before
    /// the module loads are silently dropped, and the next full render sends those settings anyway.
    /// </summary>
    private async Task CallJsAsync(string fn, params object?[] args)
    {
        try
        {
            if (_jsModule is null) return;
            await _jsModule.InvokeVoidAsync(fn, [_hostRef, .. args]);
        }
        catch
        {
            // interop torn down during navigation; settings are re-applied on the next full render
        }
    }

    private async Task ApplyAllSettingsAsync()
    {
        await ApplyShadingAsync();
        await CallJsAsync("setHeightFactor", ZFactor);
        await ApplyLightAsync();

        if (_shading == ShadingMode.Texture)
            await ApplyTextureAsync();
    }

    private Task ApplyShadingAsync() =>
        CallJsAsync("setShading", new { mode = ModeToken(_shading), roughness = _roughness, metalness = _metalness, lit = _textureLit });

    private Task ApplyLightAsync() =>
        CallJsAsync("setLight", new { homogeneous = _lightHomogeneous, azimuth = _azimuth, elevation = _elevation, intensity = _intensity, showGizmo = _showGizmo });

    /// <summary>
    /// The texture is only sent when a selection exists, a Measurement is present and the id still
    /// matches a listed source. Data URLs are cached by source id, so changing back and forth
    /// between sources loads each file at most once after it succeeds.
    /// </summary>
    private async Task ApplyTextureAsync()
    {
        if (_selectedTextureId is null || Measurement is null) return;
        var source = _textureSources.FirstOrDefault(s => s.SourceId == _selectedTextureId);
        if (source is null) return;

        if (!_textureCache.TryGetValue(source.SourceId, out var dataUrl))
        {
            var file = source.File;
            // The file bytes are supplied through the delegate, which calls
            // MeasurementService.LoadFile for this source's file id.
            dataUrl = await MediaUrls.GetOrCreateUrl(file.Id, file.MimeType, () => MeasurementService.LoadFile(file.Id));
            // A null URL is not cached, so the next attempt tries to load the file again.
            if (dataUrl is null) return;
            _textureCache[source.SourceId] = dataUrl;
        }

        await CallJsAsync("setTexture", dataUrl);
    }

    /// <summary>
    /// The texture is sent only when switching into Texture mode; the other modes just change the
    /// shading parameters.
    /// </summary>
    private async Task SetShadingModeAsync(ShadingMode mode)
    {
        _shading = mode;
        await ApplyShadingAsync();
        if (mode == ShadingMode.Texture) await ApplyTextureAsync();
    }

    private async Task SelectTextureAsync(string sourceId)
    {
        _selectedTextureId = sourceId;
        await ApplyTextureAsync();
    }

    /// <summary>
    /// Checkbox values arrive as boxed bools, so "is true" treats anything else as unchecked.
    /// Slider values go through ParseDouble, which keeps the previous value when the input cannot
    /// be parsed.
    /// </summary>
    private async Task OnTextureLitChangedAsync(ChangeEventArgs e) { _textureLit = e.Value is true; await ApplyShadingAsync(); }
    private async Task OnRoughnessChangedAsync(ChangeEventArgs e) { _roughness = ParseDouble(e, _roughness); await ApplyShadingAsync(); }
    private async Task OnMetalnessChangedAsync(ChangeEventArgs e) { _metalness = ParseDouble(e, _metalness); await ApplyShadingAsync(); }
    /// <summary>
    /// The casts to int truncate the parsed double; with whole-number steps such as 1 and 5 that
    /// matches the slider's values.
    /// </summary>
    private async Task OnHeightChangedAsync(ChangeEventArgs e) { _zSlider = (int)ParseDouble(e, _zSlider); await CallJsAsync("setHeightFactor", ZFactor); }
    private async Task OnHomogeneousChangedAsync(ChangeEventArgs e) { _lightHomogeneous = e.Value is true; await ApplyLightAsync(); }
    private async Task OnAzimuthChangedAsync(ChangeEventArgs e) { _azimuth = (int)ParseDouble(e, _azimuth); await ApplyLightAsync(); }
    private async Task OnElevationChangedAsync(ChangeEventArgs e) { _elevation = (int)ParseDouble(e, _elevation); await ApplyLightAsync(); }
    private async Task OnIntensityChangedAsync(ChangeEventArgs e) { _intensity = ParseDouble(e, _intensity); await ApplyLightAsync(); }
    private async Task OnShowGizmoChangedAsync(ChangeEventArgs e) { _showGizmo = e.Value is true; await ApplyLightAsync(); }

    /// <summary>
    /// Called from JS when the user drags the light gizmo: syncs the slider state without re-sending the
    /// geometry.
    /// </summary>
    [JSInvokable]
    public Task OnLightMovedAsync(int azimuth, int elevation)
    {
        // Only fields change here. The redraw moves the sliders, and because plot, palette, scale
        // and cut are unchanged, OnAfterRenderAsync returns early without sending anything back.
        _azimuth = azimuth;
        _elevation = elevation;
        // InvokeAsync runs StateHasChanged through the component's dispatcher, because this method
        // is called from JS interop.
        return InvokeAsync(StateHasChanged);
    }

    /// <summary>6 saved floats for camera position + look-at target, or null.</summary>
    private double[]? SavedCamera()
    {
        // Reads the preference written by OnCameraChanged. Anything other than exactly six finite
        // invariant-culture numbers yields null, so a corrupt value falls back to the default
        // camera.
        var s = Preferences.Get(CameraPreferenceKey);
        if (s is null) return null;
        var parts = s.Split(';');
        if (parts.Length != 6) return null;
        var values = new double[6];
        for (var i = 0; i < 6; i++)
        {
            if (!double.TryParse(parts[i], System.Globalization.NumberStyles.Float, Inv, out values[i])
                || !double.IsFinite(values[i]))
                return null;
        }
        return values;
    }

    /// <summary>Called from JS with the 6 camera floats.</summary>
    [JSInvokable]
    public void OnCameraChanged(double[]? camera)
    {
        if (camera is null || camera.Length != 6 || !camera.All(double.IsFinite)) return;
        // The "R" format writes each value so it parses back to the same double, using the same
        // ';' layout that SavedCamera splits.
        Preferences.Set(CameraPreferenceKey, string.Join(';', camera.Select(v => v.ToString("R", Inv))));
    }

    private async Task ResetCamera()
    {
        // The stored camera is cleared first, so a later first render starts from the default
        // camera even if the JS call fails.
        Preferences.Set(CameraPreferenceKey, null);
        await CallJsAsync("resetCamera");
    }

    /// <summary>
    /// Parses with NumberStyles.Any under the invariant culture and returns the fallback for null
    /// or unparseable values.
    /// </summary>
    static double ParseDouble(ChangeEventArgs e, double fallback)
        => double.TryParse(e.Value?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : fallback;

    // Shared by the payload and the cut: both must read the same downsampled grid.
    private (int stride, int strideY, int cols, int rows) GridShape()
    {
        // Each axis gets its own stride, e.g. 1000×200 raw gives strides 4 and 1, then ceiling
        // division gives 250×200 cells; 257 columns give stride 2 and 129 cells. An empty axis
        // keeps stride 1 and 0 cells.
        var stride = Math.Max(1, (int)Math.Ceiling(Plot.Columns / (double)MaxGridDimension));
        var strideY = Math.Max(1, (int)Math.Ceiling(Plot.Rows / (double)MaxGridDimension));
        return (stride, strideY, (Plot.Columns + stride - 1) / stride, (Plot.Rows + strideY - 1) / strideY);
    }

    private object BuildDownsampledPayload()
    {
        var (stride, strideY, cols, rows) = GridShape();
        var height = new float[rows * cols];

        for (var r = 0; r < rows; r++)
        {
            // Point sampling: each output cell takes the first raw sample of its stride block,
            // with no averaging. The indices stay in range because (cols−1)·stride < Plot.Columns,
            // e.g. 249·4 = 996 < 1000.
            var sr = r * strideY;
            for (var c = 0; c < cols; c++)
                height[r * cols + c] = Plot.HeightData[(sr * Plot.Columns) + c * stride];
        }

        // Pixel sizes are multiplied by the strides, so the sampled grid keeps roughly the
        // physical extent of the raw grid.
        return new { cols, rows, pixelSizeX = Plot.PixelSizeX * stride, pixelSizeY = Plot.PixelSizeY * strideY, height, zAxis = ZAxisName,
            // Fixed color range from the supplied scale; omitted when there is no valid scale.
            range = Scale is { IsValid: true } s ? new { min = s.Min, max = s.Max } : null,
            ticks = BuildTicks(cols * Plot.PixelSizeX * stride, rows * Plot.PixelSizeY * strideY),
            // Color stops of the selected palette.
            colors = HeightmapPalettes.ToHexColors(Palette),
            cut = BuildCut() };
    }

    /// <summary>
    /// Labelled tick positions for the two lateral axes (from 0 to the surface width/depth) and,
    /// when a valid scale is set, for the height axis.
    /// </summary>
    private object BuildTicks(double widthMm, double depthMm)
    {
        static object[] Labelled(IReadOnlyList<double> values)
        {
            // Label decimals come from the first tick step: 0.2 gives floor(−0.70) = −1, so 1
            // decimal; 5 gives 0; 10 gives −1, clamped to 0. The 1e-9 keeps an exact power of ten
            // such as 0.1 from rounding down to an extra decimal. An empty list yields no labels.
            var step = values.Count > 1 ? values[1] - values[0] : 1;
            var decimals = Math.Clamp((int)-Math.Floor(Math.Log10(step) + 1e-9), 0, 4);
            return values.Select(v => (object)new { at = v, label = v.ToString("F" + decimals) }).ToArray();
        }

        return new
        {
            lateralX = Labelled(HeightmapScale.NiceTicks(0, widthMm, LateralTickCount)),
            lateralY = Labelled(HeightmapScale.NiceTicks(0, depthMm, LateralTickCount)),
            vertical = Labelled(Scale is { IsValid: true } s ? s.Ticks(HeightTickCount) : []),
        };
    }

    private object? BuildCut()
    {
        if (!ShowCut) return null;

        var (strideX, strideY, cols, rows) = GridShape();
        // The scale factors map host grid coordinates onto the plot's raw grid; a size of 0 means
        // the cut is already in raw coordinates.
        var scaleX = CutGridColumns > 0 ? (double)Plot.Columns / CutGridColumns : 1;
        var scaleY = CutGridRows > 0 ? (double)Plot.Rows / CutGridRows : 1;
        // Example: host grid 500 wide, plot 1000 columns with stride 4, CutX 100 → 100·2/4 = 50.
        // Math.Round rounds halves to even, and the result is clamped to the last cell.
        int Cx(int v) => Math.Clamp((int)Math.Round(v * scaleX / strideX), 0, cols - 1);
        int Cy(int v) => Math.Clamp((int)Math.Round(v * scaleY / strideY), 0, rows - 1);

        // A free cut sends its two endpoints as [x, y] pairs; otherwise the horizontal flag is
        // sent with both crosshair coordinates.
        return FreeCut
            ? (object)new { free = true, points = new[] { new[] { Cx(FreeAx), Cy(FreeAy) }, new[] { Cx(FreeBx), Cy(FreeBy) } } }
            : new { horizontal = HorizontalSlice, x = Cx(CutX), y = Cy(CutY) };
    }

    /// <summary>
    /// The JS side is told to dispose the host before the module itself is released, and interop
    /// failures are ignored. The .NET reference is released even when those calls fail.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_jsModule is not null)
            {
                await _jsModule.InvokeVoidAsync("dispose", _hostRef);
                await _jsModule.DisposeAsync();
                _jsModule = null;
            }
        }
        catch { }
        _objRef?.Dispose();
        _objRef = null;
    }
}
