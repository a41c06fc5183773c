/*
 * A Blazor component that edits, in place, a list of acceptance rules passed in by its parent. It
 * renders each rule as a row: a statistic select, a metric select, limit inputs, a computed
 * summary line and an optional expanded panel. An add bar and a presets menu sit below the rows.
 * Each handler that changes a rule or the list writes straight into the AcceptanceRule objects or
 * the Rules list and then raises OnChanged; the component keeps no copy. Its only local state is
 * which rule ids are expanded. The render tree is built by hand, with a region around each
 * repeated or helper-rendered piece so that sequence numbers can restart inside it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using CorUI.Controls;
using InfiniLore.Lucide;
using Zalralix.Services.Jobs;
using Jalsavo.DataVault.Entities.Business.Jobs;
namespace Zalralix.Components.Jobs;

public class RuleListEditor : ComponentBase {

    [Inject]
    private IStringLocalizer<Global> L { get; set; } = default!;

    /// <summary>
    /// Add, Remove and every field edit change this very list and its elements, so the parent sees
    /// the changes without receiving a new value.
    /// </summary>
    [Parameter, EditorRequired]
    public List<AcceptanceRule> Rules { get; set; } = new();

    /// <summary>
    /// These metrics fill the metric select and supply the label and unit shown in Summary. A rule
    /// may name an id that is not in this list; MetricOptionsWith keeps such an id selectable.
    /// </summary>
    [Parameter]
    public IReadOnlyList<JobAnalysisMetric> Metrics { get; set; } = Array.Empty<JobAnalysisMetric>();

    /// <summary>
    /// Only fields of Number kind are offered as a scale. Summary and ScaleSuffix use a field's
    /// label, found by FieldId.
    /// </summary>
    [Parameter]
    public IReadOnlyList<JobFieldDefinition> HeaderFields { get; set; } = Array.Empty<JobFieldDefinition>();

    /// <summary>
    /// These references are offered only in the expanded panel, and only for statistics declared
    /// before StdDev.
    /// </summary>
    [Parameter]
    public IReadOnlyList<JobAnalysisChoice> References { get; set; } = Array.Empty<JobAnalysisChoice>();

    [Parameter]
    public string? DefaultMetricId { get; set; }

    [Parameter]
    public string? EmptyText { get; set; }

    /// <summary>
    /// Raised after every change to a rule or to the list, including a statistic value that fails
    /// to parse. Expanding or collapsing a rule does not raise it.
    /// </summary>
    [Parameter]
    public EventCallback OnChanged { get; set; }

    /// <summary>
    /// Holds RuleIds rather than rule objects, so whether a row is expanded depends only on its id.
    /// </summary>
    private readonly HashSet<string> _expanded = new();

    /// <summary>
    /// Builds a new JobText over the localizer each time it is read.
    /// </summary>
    private JobText Text => new(L);

    /// <summary>
    /// Recomputed on each read and kept in HeaderFields order. AddShareRule takes the first entry
    /// as its scale.
    /// </summary>
    private List<JobFieldDefinition> NumberFields => HeaderFields.Where(definition => definition.Kind == JobFieldKind.Number).ToList();

    /// <summary>
    /// If the rule's id is not empty and matches no metric, a metric built from that id is
    /// appended, so the select still has an option for the current value. With Metrics {a, b} and
    /// id "x", the options are a, b and x. A null or empty id returns Metrics unchanged; the
    /// "Choose metric…" option covers that case.
    /// </summary>
    private IEnumerable<JobAnalysisMetric> MetricOptionsWith(string? metricId) =>
        !string.IsNullOrEmpty(metricId) && Metrics.All(metric => metric.Id != metricId)
            ? Metrics.Append(new JobAnalysisMetric(metricId, metricId, null, null))
            : Metrics;

    /// <summary>
    /// Adds the unit in brackets when there is one; a label "Thickness" with unit "mm" gives
    /// "Thickness [mm]".
    /// </summary>
    private static string MetricOptionLabel(JobAnalysisMetric metric) =>
        string.IsNullOrWhiteSpace(metric.Unit) ? metric.Label : $"{metric.Label} [{metric.Unit}]";

    /// <summary>
    /// Returns null when the rule has no scale or its ScaleFieldId matches no header field, so no
    /// suffix is shown. Otherwise it renders "× " followed by the field's label.
    /// </summary>
    private RenderFragment? ScaleSuffix(AcceptanceRule rule)
    {
        if (rule.ScaleFieldId is null || HeaderFields.FirstOrDefault(a => a.FieldId == rule.ScaleFieldId) is not { } field) return null;
        return builder =>
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "rule-word scale");
            builder.AddContent(2, "× " + field.Label);
            builder.CloseElement();
        };
    }

    /// <summary>
    /// Builds the text under each row from its parts: subject (statistic and metric name), the
    /// limits text and, where set, the scale. The early returns pick a wording for rules without
    /// limits and for share rules.
    /// </summary>
    private string Summary(AcceptanceRule rule)
    {
        var metric = Metrics.FirstOrDefault(candidate => candidate.Id == rule.MetricId);
        // Uses the metric's label if known. The id "$value" becomes the localized "Entered value",
        // and any other unknown id is shown raw.
        var name = metric?.Label ?? (rule.MetricId == "$value" ? L["Entered value"] : rule.MetricId);
        // Share statistics are always expressed in percent, whatever unit the metric has.
        var unit = rule.Statistic is RuleStatistic.ShareAbove or RuleStatistic.ShareBelow ? "%" : metric?.Unit;
        var scale = rule.ScaleFieldId is null ? null : HeaderFields.FirstOrDefault(field => field.FieldId == rule.ScaleFieldId)?.Label;
        var limits = JobText.Limits(rule.Lower, rule.Upper, scale is null ? unit : null);
        // For share rules the scale belongs to the threshold, which Threshold formats, so it is
        // not added to the limits.
        if (scale is not null && limits.Length > 0 && rule.Statistic is not (RuleStatistic.ShareAbove or RuleStatistic.ShareBelow)) limits += " × " + scale;
        var subject = rule.Statistic switch
        {
            RuleStatistic.Each => L["Every reading of {0}", name],
            RuleStatistic.Count => L["Number of readings"],
            RuleStatistic.ShareBelow => L["Share of {0} below {1}", name, Threshold(rule, scale)],
            RuleStatistic.ShareAbove => L["Share of {0} above {1}", name, Threshold(rule, scale)],
            _ => Text.StatisticLabel(rule.Statistic) + " " + name
        };
        // With neither limit set, the wording shows whether limits come from a reference or the
        // rule only reports its value.
        if (limits.Length == 0) return rule.ReferenceId is null ? L["{0}: reported, not judged", subject] : L["{0}: limits from the reference", subject];
        // This reads as (statistic is a share) && (Upper has a value). A share rule then shows
        // only its highest share: subject, "≤", the formatted Upper and "%", with Lower ignored.
        if (rule.Statistic is RuleStatistic.ShareBelow or RuleStatistic.ShareAbove && rule.Upper is { } upper)
            return subject + " ≤ " + JobText.Number(upper)! + " %";
        return subject + " " + limits;
    }

    /// <summary>
    /// Formats the share threshold and, when a scale label is given, adds "× label" after it.
    /// </summary>
    private static string Threshold(AcceptanceRule rule, string? scale) =>
        scale is null ? JobText.Number(rule.Threshold)! : JobText.Number(rule.Threshold)! + " × " + scale;

    /// <summary>
    /// Takes the first 12 of the 32 hex digits of a "N"-format GUID. The id is used to track
    /// expansion; Remove finds rules with List.Remove instead.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// Falls back from the parameter to the first metric, then to "". A rule with an empty id
    /// renders with the "missing" class on its metric select.
    /// </summary>
    private string DefaultMetric => DefaultMetricId ?? Metrics.FirstOrDefault()?.Id ?? "";

    /// <summary>
    /// Count rules take no metric and start with Lower = 1, which requires at least one reading.
    /// Every other statistic starts with no limits.
    /// </summary>
    private Task Add(RuleStatistic statistic)
    {
        Rules.Add(new AcceptanceRule
        {
            RuleId = NewId(),
            MetricId = statistic == RuleStatistic.Count ? "" : DefaultMetric,
            Statistic = statistic,
            Lower = statistic == RuleStatistic.Count ? 1 : null
        });
        return OnChanged.InvokeAsync();
    }

    private Task AddSpread()
    {
        // Adds a mean rule and a standard deviation rule on the same metric. The deviation rule
        // sets MinReadings to 3, the value edited under "Judge from reading".
        Rules.Add(new AcceptanceRule { RuleId = NewId(), MetricId = DefaultMetric, Statistic = RuleStatistic.Mean });
        Rules.Add(new AcceptanceRule { RuleId = NewId(), MetricId = DefaultMetric, Statistic = RuleStatistic.StdDev, MinReadings = 3 });
        return OnChanged.InvokeAsync();
    }

    // ISO 19840 and IMO PSPC coating criteria: a mean, a value that must not
    // be missed by much, and a share of the readings.
    private Task AddShareRule(int minimumPercent, int shareBelow)
    {
        // The first number header field becomes the scale, so limits are factors of that field.
        // With percentages 80/20: the mean rule gets Lower 1 (mean ≥ 1 × field), the minimum rule
        // gets Lower 0.8, and the share rule gets Threshold 1 with Upper 20. Without any number
        // field, the mean and minimum limits and the threshold stay null, and only the share
        // rule's Upper is set.
        var scale = NumberFields.FirstOrDefault()?.FieldId;
        var nominal = scale is null ? null : (double?)1;
        Rules.Add(new AcceptanceRule
        {
            RuleId = NewId(), MetricId = DefaultMetric, Statistic = RuleStatistic.Mean,
            Lower = nominal, ScaleFieldId = scale, Name = L["Mean ≥ nominal"]
        });
        Rules.Add(new AcceptanceRule
        {
            RuleId = NewId(), MetricId = DefaultMetric, Statistic = RuleStatistic.Min,
            Lower = scale is null ? null : minimumPercent / 100d, ScaleFieldId = scale,
            Name = L["No reading below {0} % of nominal", minimumPercent]
        });
        Rules.Add(new AcceptanceRule
        {
            RuleId = NewId(), MetricId = DefaultMetric, Statistic = RuleStatistic.ShareBelow,
            Threshold = nominal, Upper = shareBelow, ScaleFieldId = scale,
            Name = L["At most {0} % of readings below nominal", shareBelow]
        });
        return OnChanged.InvokeAsync();
    }

    private Task Remove(AcceptanceRule rule)
    {
        // List.Remove uses Equals and removes the first matching entry, then the parent is
        // notified.
        Rules.Remove(rule);
        return OnChanged.InvokeAsync();
    }

    private void Toggle(AcceptanceRule rule)
    {
        // HashSet.Remove returns false when the id is absent, so one call either collapses the row
        // or adds the id and expands it. Only view state changes, so OnChanged is not raised.
        if (!_expanded.Remove(rule.RuleId))
            _expanded.Add(rule.RuleId);
    }

    private Task SetStatistic(AcceptanceRule rule, string? value)
    {
        // The select's option values are enum names, which TryParse reads back. An unparsable
        // value leaves the rule untouched.
        if (Enum.TryParse(value, out RuleStatistic statistic))
        {
            var wasShare = rule.Statistic is RuleStatistic.ShareBelow or RuleStatistic.ShareAbove;
            var isShare = statistic is RuleStatistic.ShareBelow or RuleStatistic.ShareAbove;
            rule.Statistic = statistic;
            // Switching between share and non-share statistics clears the limits, since
            // percentages and measured values do not carry over. A new share rule starts at 20 %.
            // Changes within one family keep the limits; going from Mean to Max keeps Lower and
            // Upper.
            if (wasShare != isShare)
            {
                rule.Lower = null;
                rule.Upper = isShare ? 20 : null;
                rule.Threshold = null;
            }
        }
        return OnChanged.InvokeAsync();
    }

    /// <summary>
    /// Every field editor goes through here so that each change is followed by OnChanged.
    /// </summary>
    private Task Set(Action change)
    {
        change();
        return OnChanged.InvokeAsync();
    }

    /// <summary>
    /// Uses invariant "G10" so the number input gets a dot decimal separator. Null becomes an empty
    /// field.
    /// </summary>
    private static string N(double? value) => value?.ToString("G10", System.Globalization.CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Turns a comma into a dot, so " 12,5 " parses to 12.5. Blank, unparsable, NaN or infinite
    /// input gives null, which clears the bound value. "1,000.5" turns into "1.000.5", fails to
    /// parse and gives null.
    /// </summary>
    private static double? P(object? value) => double.TryParse(value?.ToString()?.Trim().Replace(',', '.'),
        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number) && double.IsFinite(number) ? number : null;

    /// <summary>
    /// Blank or whitespace input becomes null, so clearing a name or choosing the empty option
    /// stores null. Other text is trimmed.
    /// </summary>
    private static string? Blank(object? value) => string.IsNullOrWhiteSpace(value?.ToString()) ? null : value!.ToString()!.Trim();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rules");
        // The empty text is shown only when there are no rules; the add bar below is always
        // rendered.
        if (Rules.Count == 0)
        {
            builder.OpenElement(2, "p");
            builder.AddAttribute(3, "class", "rules-empty");
            builder.AddContent(4, EmptyText);
            builder.CloseElement();
        }
        foreach (var rule in Rules)
        {
            // Every rule shares sequence 5 and gets its own region, so RenderRule can number its
            // frames from 0 again.
            builder.OpenRegion(5);
            RenderRule(builder, rule);
            builder.CloseRegion();
        }
        builder.OpenRegion(6);
        RenderAddBar(builder);
        builder.CloseRegion();
        builder.CloseElement();
    }

    /// <summary>
    /// Lays out a row in this order: a line with the selects and action buttons, the limits, the
    /// summary, and the expanded panel if its id is in _expanded.
    /// </summary>
    private void RenderRule(RenderTreeBuilder builder, AcceptanceRule rule)
    {
        var isShare = rule.Statistic is RuleStatistic.ShareBelow or RuleStatistic.ShareAbove;
        var expanded = _expanded.Contains(rule.RuleId);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rule " + (expanded ? "expanded" : ""));

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "rule-line");
        builder.OpenRegion(4);
        RenderStatisticSelect(builder, rule);
        builder.CloseRegion();
        if (rule.Statistic != RuleStatistic.Count)
        {
            builder.OpenRegion(5);
            RenderMetricSelect(builder, rule);
            builder.CloseRegion();
        }
        else
        {
            // A Count rule has no metric, so an empty span takes the metric select's place in the
            // row.
            builder.AddMarkupContent(6, "<span class=\"rule-metric-placeholder\"></span>");
        }
        builder.OpenRegion(7);
        RenderActions(builder, rule, expanded);
        builder.CloseRegion();
        builder.CloseElement();

        builder.OpenRegion(8);
        RenderLimits(builder, rule, isShare);
        builder.CloseRegion();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "rule-summary");
        builder.AddContent(11, Summary(rule));
        builder.CloseElement();

        if (expanded)
        {
            builder.OpenRegion(12);
            RenderMore(builder, rule, isShare);
            builder.CloseRegion();
        }

        builder.CloseElement();
    }

    private void RenderStatisticSelect(RenderTreeBuilder builder, AcceptanceRule rule)
    {
        builder.OpenElement(0, "select");
        builder.AddAttribute(1, "class", "rule-stat");
        // The enum becomes its name, matching the option values rendered below.
        builder.AddAttribute(2, "value", rule.Statistic);
        builder.AddAttribute(3, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetStatistic(rule, e.Value?.ToString())));
        builder.AddAttribute(4, "aria-label", L["Statistic"]);
        foreach (var statistic in Enum.GetValues<RuleStatistic>())
        {
            builder.OpenElement(5, "option");
            builder.AddAttribute(6, "value", statistic);
            builder.AddContent(7, Text.StatisticLabel(statistic));
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderMetricSelect(RenderTreeBuilder builder, AcceptanceRule rule)
    {
        builder.OpenElement(0, "select");
        // The "missing" class marks a rule with no metric chosen.
        builder.AddAttribute(1, "class", "rule-metric " + (string.IsNullOrEmpty(rule.MetricId) ? "missing" : ""));
        builder.AddAttribute(2, "value", rule.MetricId);
        builder.AddAttribute(3, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Set(() => rule.MetricId = e.Value?.ToString() ?? string.Empty)));
        builder.AddAttribute(4, "aria-label", L["Metric"]);

        builder.OpenElement(5, "option");
        // A value attribute with no value gives the empty option. It is selected while the rule
        // has no metric.
        builder.AddAttribute(6, "value");
        builder.AddAttribute(7, "selected", string.IsNullOrEmpty(rule.MetricId));
        builder.AddContent(8, L["Choose metric…"]);
        builder.CloseElement();

        // GroupBy keeps groups in the order they first appear. Metrics with a null group are
        // rendered as plain options; the others go inside an optgroup.
        foreach (var group in MetricOptionsWith(rule.MetricId).GroupBy(metric => metric.Group))
        {
            if (group.Key is null)
            {
                foreach (var metric in group)
                    MetricOption(builder, 9, metric, rule);
                continue;
            }
            builder.OpenElement(10, "optgroup");
            builder.AddAttribute(11, "label", group.Key);
            foreach (var metric in group)
                MetricOption(builder, 12, metric, rule);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// The sequence comes from the caller, so the same helper works both loose (9) and inside an
    /// optgroup (12).
    /// </summary>
    private static void MetricOption(RenderTreeBuilder builder, int sequence, JobAnalysisMetric metric, AcceptanceRule rule)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "option");
        builder.AddAttribute(1, "value", metric.Id);
        builder.AddAttribute(2, "selected", metric.Id == rule.MetricId);
        builder.AddContent(3, MetricOptionLabel(metric));
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderActions(RenderTreeBuilder builder, AcceptanceRule rule, bool expanded)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "rule-actions");

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "class", "icon");
        builder.AddAttribute(4, "title", L["More options"]);
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(rule)));
        // The icon shows a chevron while the row is expanded and sliders while it is collapsed.
        Icon(builder, 6, expanded ? "chevron-up" : "sliders-horizontal", 15);
        builder.CloseElement();

        builder.AddContent(7, " ");

        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "class", "icon remove");
        builder.AddAttribute(10, "title", L["Remove"]);
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(rule)));
        Icon(builder, 12, "trash-2", 15);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// A share rule shows "below" or "above", the threshold with its scale suffix, and the highest
    /// share with 0–100 bounds on the input. Any other rule shows Lower … Upper and then the scale
    /// suffix.
    /// </summary>
    private void RenderLimits(RenderTreeBuilder builder, AcceptanceRule rule, bool isShare)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rule-limits");
        if (isShare)
        {
            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "class", "rule-word");
            builder.AddContent(4, rule.Statistic == RuleStatistic.ShareBelow ? L["below"] : L["above"]);
            builder.CloseElement();
            builder.AddContent(5, " ");
            NumberInput(builder, 6, "rule-number", L["Threshold"], L["Threshold"], rule.Threshold, value => rule.Threshold = value);
            builder.AddContent(7, ScaleSuffix(rule));
            builder.AddMarkupContent(8, "<span class=\"rule-word\">≤</span> ");
            NumberInput(builder, 9, "rule-number", "%", L["Highest share in %"], rule.Upper, value => rule.Upper = value, "0", "100");
            builder.AddMarkupContent(10, " <span class=\"rule-word\">%</span>");
        }
        else
        {
            NumberInput(builder, 11, "rule-number", L["Min"], L["Lower limit (fail below)"], rule.Lower, value => rule.Lower = value);
            builder.AddMarkupContent(12, " <span class=\"rule-word\">…</span> ");
            NumberInput(builder, 13, "rule-number", L["Max"], L["Upper limit (fail above)"], rule.Upper, value => rule.Upper = value);
            builder.AddContent(14, ScaleSuffix(rule));
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Each field block has its own sequence range (2, 20, 40, 60, 80). OpenField uses its sequence
    /// through sequence+3 and leaves the label open, so each block ends with an extra CloseElement.
    /// </summary>
    private void RenderMore(RenderTreeBuilder builder, AcceptanceRule rule, bool isShare)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rule-more");

        OpenField(builder, 2, L["Name"]);
        builder.OpenElement(10, "input");
        builder.AddAttribute(11, "type", "text");
        builder.AddAttribute(12, "value", rule.Name);
        // The placeholder is the name generated for a copy of the rule with Name cleared, so it
        // shows the default name when no custom name is set.
        builder.AddAttribute(13, "placeholder", Text.RuleName(rule with { Name = null }, null));
        builder.AddAttribute(14, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Set(() => rule.Name = Blank(e.Value))));
        builder.CloseElement();
        builder.CloseElement();

        // Share and Count rules have no warning band.
        if (!isShare && rule.Statistic != RuleStatistic.Count)
        {
            OpenField(builder, 20, L["Warning band"]);
            builder.OpenElement(30, "span");
            builder.AddAttribute(31, "class", "pair");
            NumberInput(builder, 32, null, L["Min"], null, rule.WarningLower, value => rule.WarningLower = value);
            builder.AddMarkupContent(33, " <span>…</span> ");
            NumberInput(builder, 34, null, L["Max"], null, rule.WarningUpper, value => rule.WarningUpper = value);
            builder.CloseElement();
            builder.CloseElement();
        }

        // This depends on the declared order of RuleStatistic: statistics from StdDev through
        // Count get no scale choice. The choice is shown only when a number field exists.
        if (NumberFields.Count > 0 && (rule.Statistic < RuleStatistic.StdDev || rule.Statistic > RuleStatistic.Count))
        {
            OpenField(builder, 40, L["Limits relative to"]);
            ChoiceSelect(builder, 50, rule.ScaleFieldId, value => rule.ScaleFieldId = value, L["Absolute values"],
                NumberFields.Select(field => (field.FieldId, "× " + field.Label)));
            builder.CloseElement();
        }

        // Limits from a reference are offered only for statistics declared before StdDev.
        if (References.Count > 0 && rule.Statistic < RuleStatistic.StdDev)
        {
            OpenField(builder, 60, L["Limits from reference"]);
            ChoiceSelect(builder, 70, rule.ReferenceId, value => rule.ReferenceId = value, L["None"],
                References.Select(reference => (reference.Id, reference.Name)));
            builder.CloseElement();
        }

        OpenField(builder, 80, L["Judge from reading"]);
        builder.OpenElement(90, "input");
        builder.AddAttribute(91, "type", "number");
        builder.AddAttribute(92, "min", "1");
        builder.AddAttribute(93, "step", "1");
        builder.AddAttribute(94, "value", rule.MinReadings);
        builder.AddAttribute(95, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Set(() => rule.MinReadings = Math.Max(1, (int)P(e.Value).GetValueOrDefault(1d)))));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Leaves the label element open; the caller adds the control and then closes the label.
    /// </summary>
    private static void OpenField(RenderTreeBuilder builder, int sequence, string caption)
    {
        builder.OpenElement(sequence, "label");
        builder.OpenElement(sequence + 1, "span");
        builder.AddContent(sequence + 2, caption);
        builder.CloseElement();
        builder.AddContent(sequence + 3, " ");
    }

    private void NumberInput(RenderTreeBuilder builder, int sequence, string? cssClass, string? placeholder, string? title,
        double? value, Action<double?> assign, string? min = null, string? max = null)
    {
        // The region lets the input number its own frames 0–9 whatever sequence the caller passes.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "input");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, "type", "number");
        builder.AddAttribute(3, "step", "any");
        builder.AddAttribute(4, "min", min);
        builder.AddAttribute(5, "max", max);
        builder.AddAttribute(6, "placeholder", placeholder);
        builder.AddAttribute(7, "title", title);
        builder.AddAttribute(8, "value", N(value));
        // Parses the input with P and passes the value to the caller's setter; invalid text stores
        // null, then OnChanged is raised.
        builder.AddAttribute(9, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Set(() => assign(P(e.Value)))));
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void ChoiceSelect(RenderTreeBuilder builder, int sequence, string? selected, Action<string?> assign, string emptyLabel,
        IEnumerable<(string Id, string Label)> choices)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "select");
        // An unset choice shows as "", which matches the empty option. Blank maps that option back
        // to null.
        builder.AddAttribute(1, "value", selected ?? string.Empty);
        builder.AddAttribute(2, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Set(() => assign(Blank(e.Value)))));
        builder.OpenElement(3, "option");
        builder.AddAttribute(4, "value");
        builder.AddContent(5, emptyLabel);
        builder.CloseElement();
        foreach (var choice in choices)
        {
            builder.OpenElement(6, "option");
            builder.AddAttribute(7, "value", choice.Id);
            builder.AddContent(8, choice.Label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void Icon(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        // Wrapped in a region so that one icon can be placed at any sequence.
        builder.OpenRegion(sequence);
        builder.OpenComponent<LucideIcon>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.AddComponentParameter(2, "Size", size);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderAddBar(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rules-add");

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "class", "small");
        // The plain button adds an Each rule, the same as the first preset.
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Add(RuleStatistic.Each)));
        Icon(builder, 5, "plus", 14);
        builder.AddContent(6, " ");
        builder.AddContent(7, L["Add criterion"]);
        builder.CloseElement();

        builder.AddContent(8, " ");

        builder.OpenComponent<Menu>(9);
        builder.AddComponentParameter(10, "ButtonClass", "small");
        // The method groups are cast to RenderFragment, so the Menu component renders the button
        // and the preset list.
        builder.AddComponentParameter(11, "MenuButton", (RenderFragment)RenderPresetButton);
        builder.AddComponentParameter(12, "MenuContent", (RenderFragment)RenderPresets);
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void RenderPresetButton(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "preset-button");
        Icon(builder, 2, "wand-sparkles", 14);
        builder.AddContent(3, " ");
        builder.AddContent(4, L["Presets"]);
        builder.CloseElement();
    }

    private void RenderPresets(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "menu-list button-list");
        // Each preset calls the matching add method, which adds the rule or rules and raises
        // OnChanged.
        MenuItem(builder, 2, L["Every reading within limits"], () => Add(RuleStatistic.Each));
        MenuItem(builder, 3, L["Mean within limits"], () => Add(RuleStatistic.Mean));
        MenuItem(builder, 4, L["Mean and standard deviation"], AddSpread);
        MenuItem(builder, 5, L["ISO 19840 (80/20 rule)"], () => AddShareRule(80, 20));
        MenuItem(builder, 6, L["IMO PSPC (90/10 rule)"], () => AddShareRule(90, 10));
        MenuItem(builder, 7, L["Minimum number of readings"], () => Add(RuleStatistic.Count));
        builder.CloseElement();
    }

    private void MenuItem(RenderTreeBuilder builder, int sequence, string label, Func<Task> action)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "menu-item");
        // The callback is made from a Func<Task>, so the task returned by the add method, ending
        // in OnChanged, is awaited when the item is clicked.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, action));
        builder.AddContent(3, label);
        builder.CloseElement();
        builder.CloseRegion();
    }
}
