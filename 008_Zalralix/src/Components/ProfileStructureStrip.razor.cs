/*
 * Renders the basic-structure summary of one or two profiles, either as a strip of coloured
 * entries or as a two-row comparison table. OnParametersSet turns each supplied ProfileStructure
 * into a summary through ProfileStructureMath.Summarize, and BuildRenderTree then picks the layout
 * from which structures are set and whether any category has a count. Every category's text comes
 * from Distribution, which turns class counts into rounded percentages ordered by count. If
 * neither layout's condition holds, the component renders nothing.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Zalralix.Services.Gloss;

namespace Zalralix.Components;

/// <summary>
/// The basic-structure summary (ISO 25178-2 2.2.1 / 2.2.2) of one profile, as the equal-width
/// strip shared by the summary-parameter strip of the sample report (always one profile) and
/// the profile comparison (A and B always side by side). The owner supplies the
/// <see cref="Structure"/>/<see cref="StructureB"/> extractions.
/// </summary>
public class ProfileStructureStrip : ComponentBase
{
    /// <summary>
    /// Localizer for every title, name and class label; its result is cast to string where
    /// AddContent needs plain text.
    /// </summary>
    [Inject] IStringLocalizer<Global> L { get; set; } = default!;

    /// <summary>
    /// Profile A; set alone, it yields the single strip, and together with StructureB it yields the
    /// comparison table.
    /// </summary>
    [Parameter]
    public ProfileStructure? Structure { get; set; }

    /// <summary>
    /// Setting this switches to the table layout; if it is set while Structure is null, neither
    /// branch renders.
    /// </summary>
    [Parameter]
    public ProfileStructure? StructureB { get; set; }

    /// <summary>
    /// Row labels are only used by the comparison table, never by the single strip.
    /// </summary>
    [Parameter]
    public string LabelA { get; set; } = "A";

    [Parameter]
    public string LabelB { get; set; } = "B";

    /// <summary>
    /// Summaries are cached per parameter set, so re-renders do not summarize the structures again.
    /// </summary>
    private ProfileStructureSummary? _summaryA;
    private ProfileStructureSummary? _summaryB;

    /// <summary>
    /// These tooltip texts are shared by the strip entries and the table headers.
    /// </summary>
    private string TopsTitle => L["Top form (2.2.1.1): flat / round / sharp"];
    private string FlanksTitle => L["Flank steepness and form (2.2.1.2): mean secant angle; straight / convex / concave"];
    private string TopEdgeTitle => L["Top shoulder (2.2.1.3): round / sharp"];
    private string ValleyEdgeTitle => L["Valley shoulder (2.2.2.3): round / sharp"];
    private string ValleysTitle => L["Valley form (2.2.2.1): V / U / flat"];

    protected override void OnParametersSet()
    {
        // Recomputed on every parameter set; a null structure gives a null summary, which the
        // render branches reject.
        _summaryA = Structure is null ? null : ProfileStructureMath.Summarize(Structure);
        _summaryB = StructureB is null ? null : ProfileStructureMath.Summarize(StructureB);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The strip needs B absent and at least one nonzero category count, so an all-zero summary
        // renders nothing at all.
        if (Structure is not null && StructureB is null && _summaryA is { } single && HasContent(single))
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "structure-params");
            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "class", "structure-params-title");
            builder.AddContent(4, (string)L["Basic structure"]);
            builder.CloseElement();
            // Each entry is added only when its count is above zero, so the strip drops empty
            // categories, whereas the table shows a dash for them.
            if (single.TopCount > 0)
                AddStructureParam(builder, 5, TopsTitle, "structure-dot", "background: #d85a30",
                    L["Tops"], TopsText(single));
            if (single.FlankCount > 0)
                AddStructureParam(builder, 6, FlanksTitle, "structure-dot", "background: #378add",
                    L["Flanks"], FlanksText(single));
            if (single.TopEdgeCount > 0)
                AddStructureParam(builder, 7, EdgeTooltip(TopEdgeTitle, single.MeanTopEdgeRadius),
                    "structure-dot structure-dot-ring", "border-color: #d4537e",
                    L["Top edge"], EdgeText(single.TopEdgeCount, single.TopEdgeSharp));
            if (single.ValleyEdgeCount > 0)
                AddStructureParam(builder, 8, EdgeTooltip(ValleyEdgeTitle, single.MeanValleyEdgeRadius),
                    "structure-dot structure-dot-ring", "border-color: #d4537e",
                    L["Valley edge"], EdgeText(single.ValleyEdgeCount, single.ValleyEdgeSharp));
            if (single.ValleyCount > 0)
                AddStructureParam(builder, 9, ValleysTitle, "structure-dot", "background: #1d9e75",
                    L["Valleys"], ValleysText(single));
            builder.CloseElement();
            // Returning here keeps the table branch from also running.
            return;
        }

        // The table is shown when either profile has content; the other profile then gets a row of
        // dashes.
        if (Structure is not null && StructureB is not null && _summaryA is { } first && _summaryB is { } second &&
            (HasContent(first) || HasContent(second)))
        {
            // Table sequences start at 10, so they never overlap the strip's 0–9.
            builder.OpenElement(10, "table");
            builder.AddAttribute(11, "class", "structure-params-table");
            builder.OpenElement(12, "thead");
            builder.OpenElement(13, "tr");
            builder.OpenElement(14, "th");
            builder.AddAttribute(15, "class", "structure-params-title");
            builder.AddContent(16, (string)L["Basic structure"]);
            builder.CloseElement();
            // All five headers are always emitted, whatever the counts, so columns line up with
            // the five cells of every row.
            AddHeader(builder, 17, TopsTitle, L["Tops"]);
            AddHeader(builder, 18, FlanksTitle, L["Flanks"]);
            AddHeader(builder, 19, TopEdgeTitle, L["Top edge"]);
            AddHeader(builder, 20, ValleyEdgeTitle, L["Valley edge"]);
            AddHeader(builder, 21, ValleysTitle, L["Valleys"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(22, "tbody");
            AddSummaryRow(builder, 23, "dot-a", LabelA, first);
            AddSummaryRow(builder, 24, "dot-b", LabelB, second);
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>One labelled, coloured entry of the single-profile strip.</summary>
    private static void AddStructureParam(RenderTreeBuilder builder, int sequence, string title, string dotClass,
        string dotStyle, string name, string value)
    {
        // The region gives the inner frames their own sequence space starting at 0, so each caller
        // only needs one distinct outer sequence.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "structure-param");
        builder.AddAttribute(2, "title", title);
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", dotClass);
        builder.AddAttribute(5, "style", dotStyle);
        builder.CloseElement();
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "structure-param-name");
        builder.AddContent(8, name);
        builder.CloseElement();
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "structure-param-value");
        builder.AddContent(11, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void AddHeader(RenderTreeBuilder builder, int sequence, string title, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "th");
        builder.AddAttribute(1, "title", title);
        builder.AddContent(2, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void AddSummaryRow(RenderTreeBuilder builder, int sequence, string dotClass, string label,
        ProfileStructureSummary summary)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "tr");
        builder.OpenElement(1, "td");
        // Raw markup; dotClass is one of the literals "dot-a" or "dot-b" passed by
        // BuildRenderTree.
        builder.AddMarkupContent(2, $"<span class=\"structure-row-dot {dotClass}\"></span>");
        builder.AddContent(3, label);
        builder.CloseElement();
        // The cells come from a fragment, so the five td elements land inside this row after the
        // label cell.
        builder.AddContent(4, SummaryCells(summary));
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>The five distribution cells of one summary, in header order.</summary>
    private RenderFragment SummaryCells(ProfileStructureSummary s) => builder =>
    {
        // AddCell uses sequence and sequence + 1, hence the even steps 0, 2, 4, 6, 8; an empty
        // category shows "–".
        AddCell(builder, 0, s.TopCount > 0 ? TopsText(s) : "–");
        AddCell(builder, 2, s.FlankCount > 0 ? FlanksText(s) : "–");
        AddCell(builder, 4, s.TopEdgeCount > 0 ? EdgeText(s.TopEdgeCount, s.TopEdgeSharp) : "–");
        AddCell(builder, 6, s.ValleyEdgeCount > 0 ? EdgeText(s.ValleyEdgeCount, s.ValleyEdgeSharp) : "–");
        AddCell(builder, 8, s.ValleyCount > 0 ? ValleysText(s) : "–");
    };

    private static void AddCell(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenElement(sequence, "td");
        builder.AddContent(sequence + 1, text);
        builder.CloseElement();
    }

    private string TopsText(ProfileStructureSummary s) => Distribution(s.TopCount,
        (L["flat"], s.TopFlat), (L["round"], s.TopRound), (L["sharp (top)"], s.TopSharp));

    private string FlanksText(ProfileStructureSummary s)
    {
        var shape = Distribution(s.FlankCount,
            (L["straight"], s.FlankStraight), (L["convex"], s.FlankConvex),
            (L["concave"], s.FlankConcave));
        // With a mean angle, e.g. 23.6, the text becomes "Ø 24° · " followed by the shape
        // distribution; without one, only the distribution.
        return s.MeanFlankAngleDegrees is { } angle
            ? $"Ø {FormatAngle(angle)}° · {shape}"
            : shape;
    }

    /// <summary>
    /// The round count is derived as total minus sharp, e.g. total 5 and sharp 2 give "round 60% ·
    /// sharp 40%". Distribution rounds each share on its own with Math.Round's default to-even
    /// rule, so the shares may not add up to 100 (three classes of 1 out of 3 give 33% each). Ties
    /// keep the order in which the entries are passed.
    /// </summary>
    private string EdgeText(int total, int sharp) => Distribution(total,
        (L["round"], total - sharp), (L["sharp"], sharp));

    private string ValleysText(ProfileStructureSummary s) => Distribution(s.ValleyCount,
        (L["V-shape"], s.ValleyV), (L["U-shape"], s.ValleyU), (L["flat (valley)"], s.ValleyFlat));

    /// <summary>
    /// True when any of the five categories has a count; both render branches rely on it.
    /// </summary>
    private static bool HasContent(ProfileStructureSummary s) =>
        s.TopCount > 0 || s.FlankCount > 0 || s.TopEdgeCount > 0 || s.ValleyEdgeCount > 0 ||
        s.ValleyCount > 0;

    /// <summary>
    /// A distribution as nonzero-only percentages ("round 60% · sharp 40%"), the dominant
    /// class first — text, not colour alone, per the accessibility rules.
    /// </summary>
    private static string Distribution(int total, params (string Name, int Count)[] entries) =>
        string.Join(" · ", entries.Where(entry => entry.Count > 0).OrderByDescending(entry => entry.Count)
            .Select(entry => $"{entry.Name} {Math.Round(100.0 * entry.Count / total)}%"));

    /// <summary>
    /// The radius is appended to the title only, e.g. "… — mean radius 340 µm".
    /// </summary>
    private string EdgeTooltip(string baseText, double? meanRadius) => meanRadius is { } radius
        ? $"{baseText} — {L["mean radius"]} {FormatRadius(radius)}"
        : baseText;

    /// <summary>
    /// Magnitudes under 10 get one decimal (7.4 stays "7.4"); larger ones are whole numbers (23.6
    /// becomes "24"). The formatting uses the current culture's decimal separator.
    /// </summary>
    private static string FormatAngle(double degrees) =>
        degrees.ToString(Math.Abs(degrees) >= 10 ? "0" : "0.0");

    /// <summary>
    /// Values are in micrometres: 2500 is shown as "2.5 mm" and 340 as "340 µm".
    /// </summary>
    private static string FormatRadius(double micrometers) => micrometers >= 1000
        ? $"{micrometers / 1000:0.0} mm"
        : $"{micrometers:0} µm";
}
