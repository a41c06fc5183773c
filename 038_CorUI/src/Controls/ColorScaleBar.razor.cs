/*
 * Shows a gradient legend from Min to Max with ticks and editable bounds, and reports edits
 * through callbacks instead of changing its own parameters. Typed bounds are parsed as finite
 * invariant-culture numbers and raised through RangeChanged only while Min stays below Max. The
 * pin button requests a reset when the range is fixed; otherwise it reports the current range,
 * rounded to suit its span.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace CorUI.Controls;

public partial class ColorScaleBar : ComponentBase
{
    [Parameter, EditorRequired]
    public string Gradient { get; set; } = "";

    [Parameter]
    public double Max { get; set; } = 1d;

    [Parameter]
    public double Min { get; set; }

    [Parameter]
    public string? Unit { get; set; }

    [Parameter]
    public IReadOnlyList<double> Ticks { get; set; } = [];

    [Parameter]
    public bool IsFixed { get; set; }

    [Parameter]
    public Func<double, string>? Formatter { get; set; }

    [Parameter]
    public EventCallback<(double Min, double Max)> RangeChanged { get; set; }

    [Parameter]
    public EventCallback ResetRequested { get; set; }

    [Parameter]
    public string PinTitle { get; set; } = "Keep this range";

    [Parameter]
    public string ResetTitle { get; set; } = "Automatic range";

    [Parameter]
    public string EditTitle { get; set; } = "";

    [Parameter]
    public string Class { get; set; } = "";

    /// <summary>
    /// No ticks are shown when Max is not above Min, which also keeps Percent from dividing by a
    /// zero or negative span.
    /// </summary>
    private IEnumerable<double> VisibleTicks => Max > Min
        ? Ticks.Where(tick => tick >= Min && tick <= Max)
        : [];

    /// <summary>
    /// For Min 0, Max 50 and value 12.5 this yields "25".
    /// </summary>
    private string Percent(double value) =>
        ((value - Min) / (Max - Min) * 100).ToString("0.###", CultureInfo.InvariantCulture);

    private string Format(double value) => Formatter?.Invoke(value) ?? DefaultFormat(value);

    private string DefaultFormat(double value)
    {
        var spacing = Ticks.Count > 1 ? Math.Abs(Ticks[1] - Ticks[0]) : Math.Max(Max - Min, 1e-9);
        // For spacing 0.25, Log10 is about -0.6, so the floor is -1 and one decimal is used;
        // spacing 10 gives -1, which is clamped to 0.
        var decimals = Math.Clamp((int)-Math.Floor(Math.Log10(spacing) + 1e-9), 0, 4);
        return value.ToString($"F{decimals}", CultureInfo.CurrentCulture);
    }

    private string Invariant(double value)
    {
        var decimals = (Max - Min) switch { >= 100 => 0, >= 10 => 1, >= 1 => 2, _ => 3 };
        return Math.Round(value, decimals).ToString(CultureInfo.InvariantCulture);
    }

    private Task OnMaxChanged(string value)
    {
        if (!TryParse(value, out var max) || max <= Min)
            return Task.CompletedTask;

        return RangeChanged.InvokeAsync((Min, max));
    }

    private Task OnMinChanged(string value)
    {
        if (!TryParse(value, out var min) || min >= Max)
            return Task.CompletedTask;

        return RangeChanged.InvokeAsync((min, Max));
    }

    private Task OnPinClicked()
    {
        if (IsFixed)
            return ResetRequested.InvokeAsync();

        // If rounding collapses the range, say 0.0001 to 0.0004 rounded to three decimals, the raw
        // values are sent instead.
        if (!TryParse(Invariant(Min), out var min) ||
            !TryParse(Invariant(Max), out var max) ||
            max <= min)
        {
            return RangeChanged.InvokeAsync((Min, Max));
        }

        return RangeChanged.InvokeAsync((min, max));
    }

    private static bool TryParse(string value, out double result) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) &&
        double.IsFinite(result);
}
