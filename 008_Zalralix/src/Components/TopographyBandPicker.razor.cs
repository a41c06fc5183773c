/*
 * Shows a menu for choosing a topography wavelength band and a roughness cutoff. The component
 * keeps no selection of its own: each click only raises BandChanged or CutoffChanged, so the
 * parent must pass the new Band or CutoffMm back before the highlight and button text change. The
 * button text includes the cutoff only for bands whose range depends on it. The public static
 * Bands, Label, RangeLabel and FormatCutoff let other components produce the same texts.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Services.Gloss;

namespace Zalralix.Components;

public class TopographyBandPicker : ComponentBase
{
    [Inject] private IStringLocalizer<Global> L { get; set; } = null!;

    [Parameter] public TopographyBand Band { get; set; } = TopographyBand.Original;
    [Parameter] public EventCallback<TopographyBand> BandChanged { get; set; }
    [Parameter] public double CutoffMm { get; set; } = 2.5;
    [Parameter] public EventCallback<double> CutoffChanged { get; set; }

    /// <summary>
    /// The order of this array is the order of the menu buttons.
    /// </summary>
    public static readonly TopographyBand[] Bands =
    [
        TopographyBand.Original,
        TopographyBand.Waviness,
        TopographyBand.Roughness,
        TopographyBand.Base,
        TopographyBand.Fine,
    ];

    /// <summary>
    /// Example: Roughness with a CutoffMm of 0.8 gives the localized "Roughness" followed by " · λc
    /// 0.8". Original and Fine show only their name, because their range does not use the cutoff.
    /// </summary>
    private string ButtonLabel => Band is TopographyBand.Waviness or TopographyBand.Roughness or TopographyBand.Base
        ? $"{Label(Band, L)} · λc {FormatCutoff(CutoffMm)}"
        : Label(Band, L);

    /// <summary>
    /// Any band not listed, Original included, falls back to the "Original" resource key.
    /// </summary>
    public static string Label(TopographyBand band, IStringLocalizer localizer) => band switch
    {
        TopographyBand.Waviness => localizer["Waviness"],
        TopographyBand.Roughness => localizer["Roughness"],
        TopographyBand.Base => localizer["Base"],
        TopographyBand.Fine => localizer["Fine"],
        _ => localizer["Original"],
    };

    /// <summary>
    /// Only the default case goes through the localizer; the other hints are built from symbols and
    /// numbers. Base runs from a fixed 0.5 lower bound up to the cutoff, and Fine ignores cutoffMm.
    /// </summary>
    public static string RangeLabel(TopographyBand band, double cutoffMm, IStringLocalizer localizer) => band switch
    {
        TopographyBand.Waviness => $"W: λ > {FormatCutoff(cutoffMm)} mm",
        TopographyBand.Roughness => $"R: λ < {FormatCutoff(cutoffMm)} mm",
        TopographyBand.Base => $"{FormatCutoff(0.5)}–{FormatCutoff(cutoffMm)} mm",
        TopographyBand.Fine => $"λ < {FormatCutoff(0.5)} mm",
        _ => localizer["Primary profile"],
    };

    /// <summary>
    /// The format keeps at least one and at most three decimals, for example 2.5 → "2.5", 8 →
    /// "8.0", 0.08 → "0.08". It uses the current culture, so the decimal separator may be a comma.
    /// </summary>
    public static string FormatCutoff(double cutoffMm) => cutoffMm.ToString("0.0##");

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        // The wrapper gets the "active" class whenever a band other than Original is selected, so
        // a filtered view stands out even while the menu is closed.
        __builder.AddAttribute(1, "class", "band-picker " + (Band != TopographyBand.Original ? "active" : ""));
        __builder.OpenComponent<CorUI.Controls.Menu>(2);
        __builder.AddComponentParameter(3, "IconButton", true);
        __builder.AddAttribute(4, "MenuButton", (RenderFragment)((RenderTreeBuilder __builder2) =>
        {
            __builder2.OpenElement(5, "span");
            __builder2.AddAttribute(6, "class", "band-picker-button");
            __builder2.AddAttribute(7, "title", L["Wavelength band"].Value);
            __builder2.AddContent(8, ButtonLabel);
            __builder2.CloseElement();
        }));
        __builder.AddAttribute(9, "MenuContent", (RenderFragment)((RenderTreeBuilder __builder2) =>
        {
            __builder2.OpenElement(10, "div");
            __builder2.AddAttribute(11, "class", "band-picker-list");

            __builder2.OpenElement(12, "span");
            __builder2.AddAttribute(13, "class", "band-picker-title");
            __builder2.AddContent(14, L["Wavelength band"].Value);
            __builder2.CloseElement();

            foreach (var band in Bands)
            {
                // Each click lambda captures the band value of its own button.
                var selectedBand = band;
                __builder2.OpenElement(15, "button");
                __builder2.AddAttribute(16, "type", "button");
                __builder2.AddAttribute(17, "class", "band-picker-option " + (Band == selectedBand ? "active" : ""));
                // The click only raises the callback; Band itself stays unchanged until the parent
                // sets it.
                __builder2.AddAttribute(18, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => BandChanged.InvokeAsync(selectedBand)));
                __builder2.OpenElement(19, "span");
                __builder2.AddContent(20, Label(selectedBand, L));
                __builder2.CloseElement();
                __builder2.AddMarkupContent(21, " ");
                __builder2.OpenElement(22, "span");
                __builder2.AddAttribute(23, "class", "band-picker-hint");
                __builder2.AddContent(24, RangeLabel(selectedBand, CutoffMm, L));
                __builder2.CloseElement();
                __builder2.CloseElement();
            }

            __builder2.OpenElement(25, "span");
            __builder2.AddAttribute(26, "class", "band-picker-title");
            __builder2.AddContent(27, L["Roughness cutoff λc"].Value);
            __builder2.CloseElement();

            // One button is shown for each entry in HeightmapTopographyMath.CutoffOptionsMm.
            foreach (var cutoff in HeightmapTopographyMath.CutoffOptionsMm)
            {
                var selectedCutoff = cutoff;
                __builder2.OpenElement(28, "button");
                __builder2.AddAttribute(29, "type", "button");
                // Exact double comparison: a CutoffMm that is not exactly one of the listed
                // options highlights no button, even if it is close to one.
                __builder2.AddAttribute(30, "class", "band-picker-option " + (CutoffMm == selectedCutoff ? "active" : ""));
                __builder2.AddAttribute(31, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => CutoffChanged.InvokeAsync(selectedCutoff)));
                __builder2.OpenElement(32, "span");
                __builder2.AddMarkupContent(33, "λc = ");
                __builder2.AddContent(34, FormatCutoff(selectedCutoff));
                __builder2.AddContent(35, " mm");
                __builder2.CloseElement();
                __builder2.CloseElement();
            }

            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
        __builder.CloseElement();
    }
}
