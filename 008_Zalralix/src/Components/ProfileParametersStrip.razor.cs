/*
 * Builds a table of profile roughness parameters from one or two parameter sets by writing the
 * Blazor render tree by hand. The Rows iterator defines the seven parameter columns once. The
 * header cells, the value rows and the difference row all walk it in the same order, so their
 * columns line up. With only set A, a title and a single value row are drawn; with both sets, an A
 * row, a B row and a B − A row follow a shared header. Height units come from the bracketed part
 * of the value-axis label.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Zalralix.Services.Gloss;

namespace Zalralix.Components;

/// <summary>
/// Roughness parameter line over a levelled gloss profile
/// (levelled = least-squares line removed). One unit per group:
/// Ra/Rq/Rz/Rmax/Rt share the height axis unit; Sm is mm; Pc is per cm
/// and its count level uses that height unit.
///
/// With two parameter sets both are shown side by side, every row tagged
/// with its set colour dot, plus a signed B − A Δ row.
/// </summary>
public class ProfileParametersStrip : ComponentBase
{
    [Inject] private IStringLocalizer<Global> L { get; set; } = default!;

    /// <summary>
    /// Rendering needs this set: when it is null the component emits no markup at all, even if
    /// ParametersB is set.
    /// </summary>
    [Parameter] public ProfileParameterSet? ParametersA { get; set; }
    [Parameter] public ProfileParameterSet? ParametersB { get; set; }

    /// <summary>Value-axis title of the chart (e.g. "Height [µm]")</summary>
    [Parameter] public string? ValueAxisLabel { get; set; }

    /// <summary>Defaults to the localized "Profile parameters"</summary>
    [Parameter] public string? Title { get; set; }

    /// <summary>Defaults to the localized levelled-computation note</summary>
    [Parameter] public string? Hint { get; set; }

    [Parameter] public string LabelA { get; set; } = "A";
    [Parameter] public string LabelB { get; set; } = "B";

    private string TitleText => Title ?? L["Profile parameters"];

    private string HintText => Hint
        ?? L["Computed on the levelled profile (least-squares line removed)."];

    private sealed record ParameterRow(string Name, string Tooltip, string? Unit,
        Func<ProfileParameterSet, double> Value);

    /// <summary>
    /// The iterator is lazy and rebuilds the rows, including the localizer lookups, each time it is
    /// walked; the Value lambdas read from whichever set is passed in.
    /// </summary>
    private IEnumerable<ParameterRow> Rows
    {
        get
        {
            var heightUnit = ExtractUnit(ValueAxisLabel);
            // The 0.5 is formatted with the current culture, so "0.5 µm" is a typical result; with
            // no unit the interpolation gives "0.5 " and TrimEnd leaves "0.5".
            var countLevel = $"{0.5} {heightUnit}".TrimEnd();
            // Column names take their prefix from set A alone, even when set B is shown next to
            // it.
            var prefix = ParametersA?.Prefix ?? "R";

            yield return Row(prefix + "a", L["arithmetic mean deviation"], heightUnit, p => p.Ra);
            yield return Row(prefix + "q", L["root mean square deviation"], heightUnit, p => p.Rq);
            yield return Row(prefix + "z", L["mean peak-to-valley height (5 segments)"], heightUnit, p => p.Rz);
            yield return Row(prefix + "max", L["largest single peak-to-valley height (5 segments)"], heightUnit, p => p.Rmax);
            yield return Row(prefix + "t", L["total profile height"], heightUnit, p => p.Rt);
            // The units for Sm and Pc are fixed strings and do not follow the axis label.
            yield return Row(prefix + "Sm", L["mean spacing of profile elements"], "mm", p => p.RSm);
            // The localizer places countLevel into the {0} slot of the translated text.
            yield return Row(prefix + "Pc", L["peak count (count level ±{0})", countLevel], "1/cm", p => p.RPc);
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var setA = ParametersA;
        var setB = ParametersB;
        if (setA is null) return;

        if (setB is null)
        {
            // Single set: title above a scrollable one-row table
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "profile-params-single");
            builder.AddAttribute(2, "title", HintText);

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "profile-params-title");
            builder.AddContent(5, TitleText);
            builder.CloseElement();

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "profile-params-scroll");
            builder.OpenElement(8, "table");
            builder.AddAttribute(9, "class", "profile-params-table single");

            builder.OpenElement(10, "thead");
            builder.OpenElement(11, "tr");
            // Header cells sit inside a region opened at sequence 12, so their own sequence
            // numbers can start again at 0 without clashing with this frame.
            AddHeaderCells(builder, 12);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(13, "tbody");
            builder.OpenElement(14, "tr");
            // Each parameter repeats sequences 15–17 inside the loop, so all cells are built from
            // the same template frames.
            foreach (var row in Rows)
            {
                builder.OpenElement(15, "td");
                builder.AddAttribute(16, "title", row.Tooltip);
                builder.AddContent(17, Format(row.Value(setA)));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // These three closes end the table, the scroll div and the outer div, in that order.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // Two sets: A row, B row and the signed difference row
        builder.OpenElement(20, "table");
        builder.AddAttribute(21, "class", "profile-params-table");
        builder.AddAttribute(22, "title", HintText);

        builder.OpenElement(23, "thead");
        builder.OpenElement(24, "tr");
        // In the two-set layout the title fills the first header cell, which sits above the column
        // of set labels.
        builder.OpenElement(25, "th");
        builder.AddAttribute(26, "class", "profile-params-title");
        builder.AddContent(27, TitleText);
        builder.CloseElement();
        AddHeaderCells(builder, 28);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(29, "tbody");
        AddValueRow(builder, 30, "dot-a", LabelA, setA);
        AddValueRow(builder, 31, "dot-b", LabelB, setB);

        builder.OpenElement(32, "tr");
        builder.AddAttribute(33, "class", "profile-params-delta");
        builder.OpenElement(34, "td");
        builder.AddContent(35, "Δ (B − A)");
        builder.CloseElement();
        foreach (var row in Rows)
        {
            builder.OpenElement(36, "td");
            // The difference uses the unrounded values: for example, B = 0.42 and A = 0.30 give
            // 0.12, shown as "+0.120". A NaN on either side gives NaN, which shows as "–".
            builder.AddContent(37, FormatDelta(row.Value(setB) - row.Value(setA)));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>One header cell per parameter, name plus bracketed unit</summary>
    private void AddHeaderCells(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        foreach (var row in Rows)
        {
            builder.OpenElement(0, "th");
            builder.AddAttribute(1, "title", row.Tooltip);
            builder.AddContent(2, row.Name);
            // ExtractUnit returns null when the axis label has no usable brackets, and then the
            // height columns show only the name.
            if (!string.IsNullOrEmpty(row.Unit))
            {
                builder.OpenElement(3, "span");
                builder.AddAttribute(4, "class", "profile-param-unit");
                builder.AddContent(5, "[");
                builder.AddContent(6, row.Unit);
                builder.AddContent(7, "]");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseRegion();
    }

    /// <summary>Label cell with the set's colour dot, then one value cell per parameter</summary>
    private void AddValueRow(RenderTreeBuilder builder, int sequence, string dotClass,
        string label, ProfileParameterSet parameters)
    {
        // Each value row gets its own region (30 for A, 31 for B), so the two calls can reuse the
        // same inner sequence numbers.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "tr");
        builder.OpenElement(1, "td");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "profile-params-dot " + dotClass);
        builder.CloseElement();
        builder.AddContent(4, label);
        builder.CloseElement();
        foreach (var row in Rows)
        {
            builder.OpenElement(5, "td");
            builder.AddContent(6, Format(row.Value(parameters)));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static ParameterRow Row(string name, string description, string? unit,
        Func<ProfileParameterSet, double> value)
        => new(name, $"{name} — {description}", unit, value);

    /// <summary>"Height [µm]" → "µm"</summary>
    private static string? ExtractUnit(string? axisLabel)
    {
        if (string.IsNullOrEmpty(axisLabel)) return null;
        // Example: for "Height [µm]", '[' is at index 7 and ']' is at index 10, so the slice 8..10
        // gives "µm". An empty "[]", or a ']' that comes before the last '[', returns null.
        var open = axisLabel.LastIndexOf('[');
        var close = axisLabel.LastIndexOf(']');
        return open >= 0 && close > open + 1
            ? axisLabel[(open + 1)..close]
            : null;
    }

    /// <summary>3 significant digits; fewer decimals for larger magnitudes</summary>
    private static string Format(double value)
    {
        if (double.IsNaN(value)) return "–";
        var magnitude = Math.Abs(value);
        // The format is chosen by magnitude: 123.4 → "123", 12.34 → "12.3", 1.234 → "1.23",
        // 0.01234 → "0.012". Below 1 the format fixes three decimals rather than three significant
        // digits, and the decimal separator follows the current culture.
        return value.ToString(magnitude >= 100 ? "0" :
                              magnitude >= 10 ? "0.0" :
                              magnitude >= 1 ? "0.00" : "0.000");
    }

    private static string FormatDelta(double value)
        => double.IsNaN(value) ? "–" : (value > 0 ? "+" : "") + Format(value);
}
