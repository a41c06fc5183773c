/*
 * Renders one tile for a measured value from the Snapshot parameter, switching between a read view
 * and an inline form for editing limits. The read view shows the latest value, the counts, mean
 * and standard deviation, limit chips, and hands the trend, bins and limits to two child chart
 * components. StartEditing copies the current limits into four text fields, the inputs write back
 * into them, and SaveLimits parses them, rejects limits that don't rise, and otherwise leaves edit
 * mode and raises LimitsChanged. Local functions at the end of BuildRenderTree wrap each repeated
 * fragment in its own region.
 */
using CorUI.Controls;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Services.InlineMonitor;

namespace Zalralix.Components.InlineMonitor;

/// <summary>
/// A tile showing the most recent value of a measured value, with a trend chart, a
/// histogram, mean and standard deviation, reading, warning and error counts, and limits
/// the operator can change.
/// </summary>
public class InlineValueTile : ComponentBase
{
    /// <summary>The snapshot to show.</summary>
    [Parameter]
    public InlineValueSnapshot Snapshot { get; set; } = InlineValueSnapshot.Empty;

    /// <summary>The display name of the measured value.</summary>
    [Parameter, EditorRequired]
    public required string Label { get; set; }

    /// <summary>The unit symbol of the measured value.</summary>
    [Parameter]
    public string? Unit { get; set; }

    /// <summary>The number of places behind the decimal point of the displayed value.</summary>
    [Parameter]
    public int Decimals { get; set; } = 2;

    /// <summary>The display name of the reading device, shown on hover.</summary>
    [Parameter]
    public string? DeviceName { get; set; }

    /// <summary>Raised with the new limits when the operator applies them.</summary>
    [Parameter]
    public EventCallback<InlineLimits> LimitsChanged { get; set; }

    /// <summary>Raised when the operator takes the value off the monitor.</summary>
    [Parameter]
    public EventCallback Hidden { get; set; }

    [Inject]
    private IStringLocalizer<Global> L { get; set; } = null!;

    /// <summary>The severity of the snapshot as a CSS class.</summary>
    private string SeverityClass => Snapshot.Severity.ToString().ToLowerInvariant();

    /// <summary>The value with as many places as the setting asks for.</summary>
    private string Format(double value) => Format(value, Decimals);

    /// <summary>A statistic, with one place more than the setting asks for.</summary>
    private string FormatStatistic(double value) => Format(value, Decimals + 1);

    /// <summary>
    /// Clamps the precision to 0..6, so any Decimals value yields a valid "F" format; Decimals 2
    /// gives "F2", and 3.14159 shows as "3.14" with the current culture's decimal separator. For a
    /// statistic with Decimals 6, the 7 asked for is clamped back to 6.
    /// </summary>
    private static string Format(double value, int decimals) => value.ToString(
        "F" + Math.Clamp(decimals, 0, 6).ToString(System.Globalization.CultureInfo.InvariantCulture),
        System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// _editing chooses which branch BuildRenderTree renders, the four strings hold the inputs'
    /// text between StartEditing and SaveLimits, and _limitsError holds the validation message
    /// shown in the form.
    /// </summary>
    private bool _editing;
    private string? _errorLower, _warningLower, _warningUpper, _errorUpper;
    private string? _limitsError;

    private void StartEditing()
    {
        var limits = Snapshot.Limits;
        // Text writes each limit as round-trip invariant text so Number reads back the same
        // double; an unset limit becomes null, an empty input.
        _errorLower = Text(limits.ErrorLower);
        _warningLower = Text(limits.WarningLower);
        _warningUpper = Text(limits.WarningUpper);
        _errorUpper = Text(limits.ErrorUpper);
        // Drops a message left over from an earlier rejected attempt.
        _limitsError = null;
        _editing = true;
    }

    private async Task SaveLimits()
    {
        // Number yields null for empty or unparseable text, so such an entry is taken as an unset
        // limit.
        var limits = new InlineLimits(
            Number(_errorLower), Number(_warningLower), Number(_warningUpper), Number(_errorUpper));
        // OfType<double> drops the unset limits, leaving only the set lower and upper ones.
        var lower = new[] { limits.ErrorLower, limits.WarningLower }.OfType<double>().ToList();
        var upper = new[] { limits.WarningUpper, limits.ErrorUpper }.OfType<double>().ToList();
        // A comparison with a null nullable double is false, so the first two checks apply only
        // when both sides are set. The third needs the highest lower limit strictly below the
        // lowest upper one: error below 1, warning below 2 and warning above 2 is rejected (2 >=
        // 2), while error below 1 and warning below 1 passes, as > is strict.
        var stacked = limits.ErrorLower > limits.WarningLower ||
            limits.WarningUpper > limits.ErrorUpper ||
            (lower.Count > 0 && upper.Count > 0 && lower.Max() >= upper.Min());
        if (stacked)
        {
            // Returns with the form still open and the message shown, without raising
            // LimitsChanged.
            _limitsError = L["The limits must rise from left to right: error below, warning below, " +
                "warning above, error above."];
            return;
        }

        // Edit mode ends before the callback; the chips and charts read Snapshot.Limits, so they
        // show the new limits only once the parent passes a changed Snapshot.
        _editing = false;
        await LimitsChanged.InvokeAsync(limits);
    }

    /// <summary>
    /// Changes no state of the tile; the callback is all it does.
    /// </summary>
    private Task Hide() => Hidden.InvokeAsync();

    /// <summary>The configured limits as chips, from the lower error limit to the upper one.</summary>
    private IEnumerable<(string kind, string label)> LimitChips()
    {
        // Yields in a fixed order from error below to error above, skipping unset limits; kind
        // serves both as the chip's CSS class and to pick its icon.
        var limits = Snapshot.Limits;
        if (limits.ErrorLower is { } errorLower) yield return ("error", "< " + Format(errorLower));
        if (limits.WarningLower is { } warningLower) yield return ("warning", "< " + Format(warningLower));
        if (limits.WarningUpper is { } warningUpper) yield return ("warning", "> " + Format(warningUpper));
        if (limits.ErrorUpper is { } errorUpper) yield return ("error", "> " + Format(errorUpper));
    }

    private static string? Text(double? value) =>
        value?.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// NumberStyles.Float accepts a sign, a decimal point and an exponent but no thousands
    /// separators; null text fails TryParse and gives null.
    /// </summary>
    private static double? Number(string? text) => double.TryParse(text,
        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
        out var number) ? number : null;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // The severity's name in lower case becomes a second class on the root element.
        builder.AddAttribute(1, "class", "tile " + SeverityClass);

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "tile-head");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "tile-label");
        builder.AddAttribute(6, "title", DeviceName);
        builder.AddContent(7, Label);
        builder.CloseElement();
        if (!string.IsNullOrEmpty(Unit))
        {
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "tile-unit");
            builder.AddContent(10, Unit);
            builder.CloseElement();
        }
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "tile-actions");
        // Each click reloads the inputs from the current snapshot, so text left from a cancelled
        // edit is replaced.
        IconButton(13, L["Set limits"].Value,
            EventCallback.Factory.Create<MouseEventArgs>(this, StartEditing), "sliders-horizontal");
        builder.AddContent(14, " ");
        IconButton(15, L["Hide value"].Value,
            EventCallback.Factory.Create<MouseEventArgs>(this, Hide), "eye-off");
        builder.CloseElement();
        builder.CloseElement();

        // While editing, the value, counts, chips and charts are not rendered at all.
        if (_editing)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "tile-limits");
            // Each lambda stores the input's new text in its field; the callback is created with
            // this as receiver, so the tile renders again after each change.
            LimitInput(22, L["Error below"].Value, _errorLower, value => _errorLower = value);
            LimitInput(23, L["Warning below"].Value, _warningLower, value => _warningLower = value);
            LimitInput(24, L["Warning above"].Value, _warningUpper, value => _warningUpper = value);
            LimitInput(25, L["Error above"].Value, _errorUpper, value => _errorUpper = value);
            if (_limitsError != null)
            {
                builder.OpenElement(26, "p");
                builder.AddAttribute(27, "class", "tile-limits-error");
                builder.AddContent(28, _limitsError);
                builder.CloseElement();
            }
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "tile-limits-buttons");
            builder.OpenElement(31, "button");
            // Cancel only leaves edit mode; the typed text stays in the fields until StartEditing
            // overwrites it.
            builder.AddAttribute(32, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => _editing = false));
            builder.AddContent(33, L["Cancel"].Value);
            builder.CloseElement();
            builder.AddContent(34, " ");
            builder.OpenElement(35, "button");
            builder.AddAttribute(36, "class", "primary");
            builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveLimits));
            builder.AddContent(38, L["Apply"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "tile-value");
            // With no latest value a fixed dash placeholder is rendered instead of a formatted
            // number.
            if (Snapshot.Latest is { } latest)
            {
                builder.OpenElement(42, "span");
                builder.AddAttribute(43, "class", "value");
                builder.AddContent(44, Format(latest));
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(45, "<span class=\"value empty\">–</span>");
            }
            builder.CloseElement();

            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "tile-counts");
            // The readings count gets no CSS class, while warnings and errors use the same class
            // names as the limit chips.
            CountSpan(52, null, L["Readings"].Value, "hash", Snapshot.Count);
            builder.AddContent(53, " ");
            CountSpan(54, "warning", L["Warnings"].Value, "triangle-alert", Snapshot.Warnings);
            builder.AddContent(55, " ");
            CountSpan(56, "error", L["Out of limits"].Value, "octagon-x", Snapshot.Errors);
            // Mean and standard deviation appear only when the snapshot supplies them, each with
            // one decimal place more than the value.
            if (Snapshot.Mean is { } mean)
            {
                builder.OpenElement(57, "span");
                builder.AddAttribute(58, "title", L["Mean"].Value);
                builder.AddMarkupContent(59, "x̄ ");
                builder.AddContent(60, FormatStatistic(mean));
                builder.CloseElement();
            }
            if (Snapshot.StandardDeviation is { } standardDeviation)
            {
                builder.OpenElement(61, "span");
                builder.AddAttribute(62, "title", L["Standard deviation"].Value);
                builder.AddContent(63, "s ");
                builder.AddContent(64, FormatStatistic(standardDeviation));
                builder.CloseElement();
            }
            builder.CloseElement();

            // The chip row is left out when no limit is set.
            if (!Snapshot.Limits.IsEmpty)
            {
                builder.OpenElement(70, "div");
                builder.AddAttribute(71, "class", "tile-limit-chips");
                foreach (var (kind, label) in LimitChips())
                {
                    // Every chip reuses sequence numbers 72 to 76, so the diff matches chips by
                    // their position in the loop.
                    builder.OpenElement(72, "span");
                    builder.AddAttribute(73, "class", kind);
                    Icon(74, kind == "error" ? "octagon-x" : "triangle-alert", 12);
                    builder.AddContent(75, " ");
                    builder.AddContent(76, label);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "tile-chart");
            // Both child charts get Snapshot.Limits along with their own data, and the histogram
            // also gets Decimals.
            builder.OpenComponent<InlineTrend>(82);
            builder.AddComponentParameter(83, "Values", Snapshot.Trend);
            builder.AddComponentParameter(84, "Limits", Snapshot.Limits);
            builder.AddComponentParameter(85, "AriaLabel", L["Trend of {0}", Label].Value);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddContent(86, " ");
            builder.OpenElement(87, "div");
            builder.AddAttribute(88, "class", "tile-chart histogram");
            builder.OpenComponent<InlineHistogram>(89);
            builder.AddComponentParameter(90, "Bins", Snapshot.Bins);
            builder.AddComponentParameter(91, "Limits", Snapshot.Limits);
            builder.AddComponentParameter(92, "Decimals", Decimals);
            builder.AddComponentParameter(93, "AriaLabel", L["Histogram of {0}", Label].Value);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();

        // The local functions capture builder; OpenRegion gives each call its own sequence space,
        // so their inner numbers from 0 clash neither with the outer ones nor with other calls.
        void Icon(int sequence, string name, int size)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<LucideIcon>(0);
            builder.AddComponentParameter(1, "Name", name);
            builder.AddComponentParameter(2, "Size", size);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        // Renders an icon-only button whose title is its tooltip, with the icon at size 15 rather
        // than 12 used for counts and chips.
        void IconButton(int sequence, string title, EventCallback<MouseEventArgs> onClick, string icon)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "class", "icon-button");
            builder.AddAttribute(2, "title", title);
            builder.AddAttribute(3, "onclick", onClick);
            Icon(4, icon, 15);
            builder.CloseElement();
            builder.CloseRegion();
        }

        // Binds the text of one limit to a NumberInput that allows negative numbers and shows a
        // dash placeholder when the limit is unset.
        void LimitInput(int sequence, string label, string? value, Action<string> changed)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "label");
            builder.AddContent(1, label);
            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "class", "tile-input");
            builder.OpenComponent<NumberInput>(4);
            builder.AddComponentParameter(5, "Value", value);
            builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, changed));
            builder.AddComponentParameter(7, "AllowNegative", true);
            builder.AddComponentParameter(8, "Placeholder", "–");
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        // The count is taken as object and rendered by AddContent in its string form, after a
        // size-12 icon.
        void CountSpan(int sequence, string? cssClass, string title, string icon, object count)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", cssClass);
            builder.AddAttribute(2, "title", title);
            Icon(3, icon, 12);
            builder.AddContent(4, " ");
            builder.AddContent(5, count);
            builder.CloseElement();
            builder.CloseRegion();
        }
    }
}
