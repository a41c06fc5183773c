/*
 * Renders one inspection job as a single self-contained HTML string, with its stylesheet embedded
 * and its images inlined as data URIs. Build writes the page top to bottom: a hero with the
 * verdict badge, a grid of facts, the KPI counts, the job-level rules, and then one card per
 * top-level step. AppendStep picks the body of each card by step kind: a position table for
 * groups, the answer for instructions, and a readings table for everything else. It then adds
 * rules, qualifying children, notes and photos. All helpers append to the same StringBuilder, so
 * the order of calls is the order of the document. Job text and localized labels are HTML-encoded
 * through E, and numbers and dates use the caller's culture.
 */
using System.Globalization;
using System.Net;
using System.Text;
using Microsoft.Extensions.Localization;
using Zalralix.Porters;

namespace Zalralix.Services.Jobs;

/// <summary>
/// The inspector's per-job report as a print-ready HTML document: a verdict hero, the job's facts
/// and counts, then every step with its measurements, rule checks and photos.
/// </summary>
public sealed class JobReportHtml
{
    /// <summary>
    /// The whole stylesheet travels inside the document, so the report needs no external files. The
    /// class names here must match those the code emits. VerdictClass can return "none", which has
    /// no rule of its own, so those chips and markers keep the grey base background.
    /// </summary>
    private const string Styles = """
@page { size: A4; margin: 14mm 12mm 16mm 12mm; }
* { box-sizing: border-box; }
body { font-family: "Segoe UI", system-ui, -apple-system, sans-serif; color: #1c2430; font-size: 10pt; margin: 0; }
.hero { display: flex; justify-content: space-between; align-items: stretch; gap: 16px; padding: 18px 20px; border-radius: 14px;
        background: linear-gradient(135deg, #0260a9, #0a7fd4); color: #fff; }
.hero .logo { height: 26px; margin-bottom: 10px; }
.eyebrow { text-transform: uppercase; letter-spacing: .12em; font-size: 8pt; opacity: .8; }
h1 { margin: 4px 0 2px; font-size: 20pt; font-weight: 650; }
.sub { opacity: .85; }
.verdict-badge { min-width: 130px; border-radius: 12px; padding: 10px 14px; display: flex; flex-direction: column; justify-content: center;
                 align-items: center; background: rgba(255,255,255,.16); border: 1px solid rgba(255,255,255,.35); }
.verdict-badge.pass { background: #1a9e5c; } .verdict-badge.warn { background: #d99a00; } .verdict-badge.fail { background: #d33b3b; }
.verdict-label { font-size: 8pt; text-transform: uppercase; letter-spacing: .1em; opacity: .85; }
.verdict-value { font-size: 18pt; font-weight: 700; }
.facts { display: grid; grid-template-columns: repeat(3, 1fr); gap: 6px 16px; margin: 14px 2px; }
.fact { display: flex; flex-direction: column; border-bottom: 1px solid #e3e8ef; padding-bottom: 4px; }
.fact span { font-size: 8pt; color: #6b7686; } .fact strong { font-weight: 600; }
.kpis { display: grid; grid-template-columns: repeat(5, 1fr); gap: 8px; margin: 10px 0 6px; }
.kpi { border-radius: 10px; background: #f3f6fa; padding: 8px 10px; display: flex; flex-direction: column; }
.kpi strong { font-size: 15pt; } .kpi span { font-size: 8pt; color: #6b7686; }
.kpi.pass strong { color: #1a9e5c; } .kpi.warn strong { color: #b07d00; } .kpi.fail strong { color: #d33b3b; }
h2 { font-size: 12pt; margin: 18px 0 8px; color: #0260a9; }
.step { border: 1px solid #e3e8ef; border-radius: 12px; padding: 10px 12px; margin-bottom: 10px; break-inside: avoid; }
.step-head { display: flex; align-items: center; gap: 10px; margin-bottom: 6px; }
.step-number { width: 24px; height: 24px; border-radius: 12px; background: #0260a9; color: #fff; display: flex; align-items: center;
               justify-content: center; font-weight: 700; font-size: 9pt; flex: none; }
.step-title { display: flex; flex-direction: column; flex: 1; } .step-title span { font-size: 8pt; color: #6b7686; }
.chip { display: inline-block; border-radius: 10px; padding: 1px 8px; font-size: 8pt; font-weight: 600; color: #fff; background: #97a1ae; }
.chip.pass { background: #1a9e5c; } .chip.warn { background: #d99a00; } .chip.fail { background: #d33b3b; }
table { width: 100%; border-collapse: collapse; margin: 6px 0; font-size: 8.5pt; }
th { text-align: left; font-weight: 600; color: #6b7686; border-bottom: 1px solid #d5dce6; padding: 3px 6px; }
td { border-bottom: 1px solid #eef1f5; padding: 3px 6px; } .num { text-align: right; font-variant-numeric: tabular-nums; }
tr.stat td { background: #f7f9fc; font-weight: 600; }
table.rules th:first-child { width: 45%; }
.part { position: relative; display: inline-block; max-width: 100%; margin: 4px 0; }
.part img { max-width: 100%; max-height: 90mm; border-radius: 8px; display: block; }
.marker { position: absolute; transform: translate(-50%, -50%); width: 18px; height: 18px; border-radius: 9px; background: #97a1ae;
          color: #fff; font-size: 7.5pt; font-weight: 700; display: flex; align-items: center; justify-content: center;
          border: 2px solid #fff; box-shadow: 0 1px 3px rgba(0,0,0,.35); }
.marker.pass { background: #1a9e5c; } .marker.warn { background: #d99a00; } .marker.fail { background: #d33b3b; }
.answer span, .notes span { color: #6b7686; font-size: 8pt; text-transform: uppercase; letter-spacing: .06em; margin-right: 6px; }
.photos { display: flex; flex-wrap: wrap; gap: 6px; margin-top: 6px; } .photos img { height: 34mm; border-radius: 6px; }
.child { margin-top: 6px; padding-left: 10px; border-left: 3px solid #e3e8ef; }
.hint { color: #6b7686; font-size: 8pt; }
footer { margin-top: 18px; color: #97a1ae; font-size: 7.5pt; text-align: center; }
""";

    /// <summary>
    /// Returns the complete document. The culture governs dates, counts and measured numbers. The
    /// optional logo is placed into the img src exactly as passed.
    /// </summary>
    public string Build(PorterJob job, CultureInfo culture, string? logoDataUri = null)
    {
        var html = new StringBuilder();
        // The job name serves as both the page title and the hero heading, and is encoded
        // separately in each place.
        html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>").Append(E(job.Name))
            .Append("</title><style>").Append(Styles).Append("</style></head><body>");

        // Hero: the logo, the inspection, and a verdict badge the inspector reads from across the room.
        var badge = VerdictClass(job.Verdict);
        html.Append("<header class=\"hero\"><div class=\"hero-text\">");
        // Without a logo, no img element is written at all, rather than an empty one.
        if (logoDataUri is not null)
        {
            html.Append("<img class=\"logo\" src=\"").Append(logoDataUri).Append("\" alt=\"\">");
        }
        html.Append("<div class=\"eyebrow\">").Append(E(_localizer["Inspection report"])).Append("</div>")
            .Append("<h1>").Append(E(job.Name)).Append("</h1>")
            .Append("<div class=\"sub\">").Append(E(job.TemplateName)).Append(" · v").Append(job.TemplateVersion).Append("</div></div>")
            .Append("<div class=\"verdict-badge ").Append(badge).Append("\"><span class=\"verdict-label\">")
            .Append(E(_localizer["Result"])).Append("</span><span class=\"verdict-value\">")
            .Append(E(_text.VerdictLabel(job.Verdict))).Append("</span></div></header>");

        // The four fixed facts come first, in this order. Time returns null for a missing
        // timestamp, so an unfinished job's Completed fact is dropped by the filter below.
        var facts = new List<(string Label, string? Value)>
        {
            (_localizer["Status"], StatusLabel(job.Status)),
            (_localizer["Operator"], job.Operator),
            (_localizer["Started"], Time(job.StartedAt, culture)),
            (_localizer["Completed"], Time(job.CompletedAt, culture)),
        };
        // The cast makes each header tuple match the list's nullable Value element type.
        facts.AddRange(job.Header.Select(field => (Label: field.Label, Value: (string?)field.Value)));
        html.Append("<section class=\"facts\">");
        // Facts whose value is null, empty or whitespace are skipped. The rest keep their list
        // order in the three-column grid.
        foreach (var fact in facts.Where(fact => !string.IsNullOrWhiteSpace(fact.Value)))
        {
            html.Append("<div class=\"fact\"><span>").Append(E(fact.Label)).Append("</span><strong>")
                .Append(E(fact.Value)).Append("</strong></div>");
        }
        html.Append("</section>");

        // Group steps are left out of the counts. For example, four actions of which three are
        // complete show "3 / 4". Verdicts are matched as exact strings, so a step with a null
        // verdict is counted in none of the Pass, Warning or Fail tiles.
        var actions = job.AllSteps().Where(step => step.Kind != "Group").ToList();
        var readingCount = actions.Sum(step => step.Readings.Count);
        html.Append("<section class=\"kpis\">")
            .Append(Kpi(_localizer["Steps done"], $"{actions.Count(step => step.Complete)} / {actions.Count}"))
            .Append(Kpi(_localizer["Readings"], readingCount.ToString(culture)))
            .Append(Kpi(_localizer["Pass"], actions.Count(step => step.Verdict == "Pass").ToString(culture), "pass"))
            .Append(Kpi(_localizer["Warning"], actions.Count(step => step.Verdict == "Warning").ToString(culture), "warn"))
            .Append(Kpi(_localizer["Fail"], actions.Count(step => step.Verdict == "Fail").ToString(culture), "fail"))
            .Append("</section>");

        // The criteria heading and table appear only when the job itself has rules.
        if (job.Rules.Count > 0)
        {
            html.Append("<h2>").Append(E(_localizer["Job criteria"])).Append("</h2>");
            AppendRules(html, job.Rules, culture);
        }

        html.Append("<h2>").Append(E(_localizer["Steps"])).Append("</h2>");
        // Only job.Steps get numbered cards, numbered from 1. Child steps appear inside their
        // parent's card through AppendStep.
        foreach (var (step, index) in job.Steps.Select((step, index) => (step, index)))
        {
            AppendStep(html, job, step, index + 1, culture);
        }

        // The timestamp is the local time at which the report is built, not a time taken from the
        // job. Building the same job twice therefore gives different footers.
        html.Append("<footer>").Append(E(_localizer["Generated with Zalralix on {0}", DateTime.Now.ToString("g", culture)]))
            .Append("</footer>");
        html.Append("</body></html>");
        return html.ToString();
    }

    /// <summary>One step card: the header, then the measurements.
    /// A position group shows its part image overlaid with every position's verdict marker and,
    /// below it, the positions as a table.  Every other step reports its own readings as one.</summary>
    private void AppendStep(StringBuilder html, PorterJob job, PorterJobStep step, int number, CultureInfo culture)
    {
        // The header shows the card number, name, kind label and an optional Skipped suffix. The
        // chip is omitted when the step has no verdict.
        html.Append("<article class=\"step\"><div class=\"step-head\"><span class=\"step-number\">").Append(number).Append("</span>")
            .Append("<div class=\"step-title\"><strong>").Append(E(step.Name)).Append("</strong><span>").Append(E(KindLabel(step.Kind)))
            .Append(step.Skipped ? " · " + E(_localizer["Skipped"]) : "").Append("</span></div>").Append(Chip(step.Verdict)).Append("</div>");

        if (step.Kind == "Group")
        {
            if (step.PartImage is not null)
            {
                // The part image is loaded and embedded inline. The markers that follow sit inside
                // the same relatively positioned container.
                html.Append("<div class=\"part\"><img src=\"").Append(ImageMime.DataUri(step.PartImage.Load())).Append("\" alt=\"\">");
                foreach (var (position, index) in step.Children.Select((position, index) => (position, index)))
                {
                    // A position lacking either coordinate gets no marker but still uses up its
                    // index. Marker numbers therefore keep matching the row numbers in the
                    // position table. For example, X 0.25 and Y 0.6 give left 25% and top 60%, and
                    // the CSS translate centres the marker on that point. Invariant culture keeps
                    // the decimal separator a dot, which CSS requires.
                    if (position.X is { } x && position.Y is { } y)
                    {
                        html.Append("<span class=\"marker ").Append(VerdictClass(position.Verdict)).Append("\" style=\"left:")
                            .Append((x * 100).ToString("0.###", CultureInfo.InvariantCulture)).Append("%;top:")
                            .Append((y * 100).ToString("0.###", CultureInfo.InvariantCulture)).Append("%\">").Append(index + 1).Append("</span>");
                    }
                }
                html.Append("</div>");
            }
            // The position table is written even when the group has no part image.
            AppendPositionTable(html, job, step, culture);
        }
        else if (step.Kind == "Instruction")
        {
            // An acknowledgement has no measurements – the confirmation or the operator's reading is the outcome.
            if (!string.IsNullOrWhiteSpace(step.Answer))
            {
                html.Append("<p class=\"answer\"><span>").Append(E(_localizer["Answer"])).Append("</span> ")
                    .Append(E(AnswerLabel(step.Answer))).Append("</p>");
            }
        }
        else
        {
            // Measurement steps list their own readings. Their children's readings are not shown
            // here.
            AppendReadings(html, job, step.Readings, culture);
        }

        // The step's own criteria follow its measurements.
        if (step.Rules.Count > 0)
        {
            AppendRules(html, step.Rules, culture);
        }
        // Children are listed here only when they have rules, photos or notes, and only those
        // parts are shown. Their readings appear, if at all, in the group's position table.
        foreach (var child in step.Children.Where(child => child.Rules.Count > 0 || child.Photos.Count > 0 || !string.IsNullOrWhiteSpace(child.Notes)))
        {
            html.Append("<div class=\"child\"><strong>").Append(E(child.Name)).Append("</strong>");
            if (child.Rules.Count > 0) AppendRules(html, child.Rules, culture);
            AppendNotesAndPhotos(html, child);
            html.Append("</div>");
        }
        // The step's own notes and photos come last, after any children.
        AppendNotesAndPhotos(html, step);
        html.Append("</article>");
    }

    /// <summary>A position group’s readings as a table: one row per position, one column per
    /// metric any of its children measured (each position’s own readings averaged).</summary>
    private void AppendPositionTable(StringBuilder html, PorterJob job, PorterJobStep group, CultureInfo culture)
    {
        // Metric columns keep job.Metrics order. A metric gets a column only if some position
        // holds a numeric value for it, so text-only metrics get no column in this table.
        var metrics = job.Metrics.Where(metric => group.Children.Any(child => child.Readings.Any(reading => reading.Values.ContainsKey(metric.Id)))).ToList();
        html.Append("<table><thead><tr><th>#</th><th>").Append(E(_localizer["Position"])).Append("</th><th>").Append(E(_localizer["n"])).Append("</th>");
        foreach (var metric in metrics)
        {
            html.Append("<th class=\"num\">").Append(E(MetricHeader(metric))).Append("</th>");
        }
        html.Append("<th>").Append(E(_localizer["Verdict"])).Append("</th></tr></thead><tbody>");
        foreach (var (position, index) in group.Children.Select((position, index) => (position, index)))
        {
            // The n column counts all of a position's readings, including those that lack some of
            // the metrics.
            html.Append("<tr><td>").Append(index + 1).Append("</td><td>").Append(E(position.Name)).Append("</td><td>").Append(position.Readings.Count).Append("</td>");
            foreach (var metric in metrics)
            {
                // Each cell averages only the readings that hold this metric. For example, 1.0 and
                // 1.4 give 1.2. A position with no such reading gets an en dash instead.
                var values = position.Readings.Where(reading => reading.Values.ContainsKey(metric.Id)).Select(reading => reading.Values[metric.Id]).ToList();
                html.Append("<td class=\"num\">").Append(values.Count == 0 ? "–" : JobText.Number(values.Average(), culture)).Append("</td>");
            }
            html.Append("<td>").Append(Chip(position.Verdict)).Append("</td></tr>");
        }
        html.Append("</tbody></table>");
        // The note about means is added only when averaging happened, meaning some position has
        // more than one reading and there is at least one metric column.
        if (metrics.Count > 0 && group.Children.Any(child => child.Readings.Count > 1))
        {
            html.Append("<p class=\"hint\">").Append(E(_localizer["Values are the mean of the readings at each position."])).Append("</p>");
        }
    }

    /// <summary>A step’s own readings: one row per reading and, for more than one reading, a
    /// statistics block with mean, minimum and maximum.</summary>
    private void AppendReadings(StringBuilder html, PorterJob job, IReadOnlyList<PorterJobReading> readings, CultureInfo culture)
    {
        // An empty list gets a short hint and no table.
        if (readings.Count == 0)
        {
            html.Append("<p class=\"hint\">").Append(E(_localizer["No readings."])).Append("</p>");
            return;
        }

        // Here a metric earns a column if any reading has either a numeric or a text value for it.
        var metrics = job.Metrics.Where(metric => readings.Any(reading => reading.Values.ContainsKey(metric.Id) || reading.Texts.ContainsKey(metric.Id))).ToList();
        html.Append("<table><thead><tr><th>#</th><th>").Append(E(_localizer["Time"])).Append("</th>");
        foreach (var metric in metrics)
        {
            html.Append("<th class=\"num\">").Append(E(MetricHeader(metric))).Append("</th>");
        }
        html.Append("</tr></thead><tbody>");
        foreach (var (reading, index) in readings.Select((reading, index) => (reading, index)))
        {
            // A reading without a timestamp leaves its time cell empty, because E turns null into
            // an empty string.
            html.Append("<tr><td>").Append(index + 1).Append("</td><td>")
                .Append(E(reading.Timestamp?.ToLocalTime().ToString("T", culture))).Append("</td>");
            foreach (var metric in metrics)
            {
                // A numeric value wins over a text value for the same metric. Text is shown as
                // entered, and a metric missing from this reading shows an en dash.
                var cell = reading.Values.TryGetValue(metric.Id, out var number) ? JobText.Number(number, culture)
                    : reading.Texts.GetValueOrDefault(metric.Id) ?? "–";
                html.Append("<td class=\"num\">").Append(E(cell)).Append("</td>");
            }
            html.Append("</tr>");
        }
        // The statistics rows appear only for two or more readings. Each aggregate uses only the
        // numeric values, and the Count check keeps Average, Min and Max from running on an empty
        // list. For example, values 2, 5 and 8 give mean 5, minimum 2 and maximum 8, and a
        // text-only metric shows dashes.
        if (readings.Count > 1)
        {
            foreach (var (label, aggregate) in new (string Label, Func<List<double>, double> F)[]
                     { (_localizer["Mean"], values => values.Average()), (_localizer["Minimum"], values => values.Min()), (_localizer["Maximum"], values => values.Max()) })
            {
                html.Append("<tr class=\"stat\"><td></td><td>").Append(E(label)).Append("</td>");
                foreach (var metric in metrics)
                {
                    var values = readings.Where(reading => reading.Values.ContainsKey(metric.Id)).Select(reading => reading.Values[metric.Id]).ToList();
                    html.Append("<td class=\"num\">").Append(values.Count == 0 ? "–" : JobText.Number(aggregate(values), culture)).Append("</td>");
                }
                html.Append("</tr>");
            }
        }
        html.Append("</tbody></table>");
    }

    private void AppendRules(StringBuilder html, IReadOnlyList<PorterJobRule> rules, CultureInfo culture)
    {
        // The rules table always has five columns: criterion, value, n, limits and verdict.
        html.Append("<table class=\"rules\"><thead><tr><th>").Append(E(_localizer["Criterion"])).Append("</th><th class=\"num\">").Append(E(_localizer["Value"])).Append("</th>" +
            "<th class=\"num\">").Append(E(_localizer["n"])).Append("</th><th>").Append(E(_localizer["Limits"])).Append("</th><th>").Append(E(_localizer["Verdict"])).Append("</th></tr></thead><tbody>");
        foreach (var rule in rules)
        {
            // A share rule reports its value, limits and target in percent.
            var share = rule.Statistic is "ShareBelow" or "ShareAbove";
            // The percent sign is added only for share statistics that actually have a value. The
            // count is appended as the raw number, without culture formatting.
            html.Append("<tr><td>").Append(E(rule.Name)).Append("</td><td class=\"num\">").Append(JobText.Number(rule.Value, culture)).Append(share && rule.Value is not null ? " %" : "").Append("</td><td class=\"num\">")
                .Append(rule.Count).Append("</td><td>").Append(E(LimitsWithTarget(rule, share))).Append("</td><td>").Append(Chip(rule.Verdict)).Append("</td></tr>");
        }
        html.Append("</tbody></table>");
    }

    /// <summary>
    /// Serves both steps and their children. Notes come before photos.
    /// </summary>
    private void AppendNotesAndPhotos(StringBuilder html, PorterJobStep step)
    {
        if (!string.IsNullOrWhiteSpace(step.Notes))
        {
            html.Append("<p class=\"notes\"><span>").Append(E(_localizer["Notes"])).Append("</span> ").Append(E(step.Notes)).Append("</p>");
        }
        if (step.Photos.Count > 0)
        {
            html.Append("<div class=\"photos\">");
            foreach (var photo in step.Photos)
            {
                // Each photo is loaded and inlined, so the document grows with every embedded
                // image.
                html.Append("<img src=\"").Append(ImageMime.DataUri(photo.Load())).Append("\" alt=\"\">");
            }
            html.Append("</div>");
        }
    }

    /// <summary>A rule’s limits plus its target, read together (<c>lower – upper</c>, target 1 – 2)
    /// – the target alone when the rule has no limits of its own.</summary>
    private string LimitsWithTarget(PorterJobRule rule, bool share)
    {
        // For share rules, both the limits and the warning band carry a percent unit.
        var limits = JobText.Limits(rule.Lower, rule.Upper, share ? "%" : null);
        var target = JobText.Limits(rule.WarningLower, rule.WarningUpper, share ? "%" : null);
        // There are four cases. With no target, the limits are returned as they are, possibly
        // empty. With a target only, it reads "target …". With both, the limits come first and the
        // target follows after a middle dot.
        if (target.Length == 0) return limits;
        return limits.Length == 0 ? _localizer["target {0}", target] : $"{limits} · {_localizer["target {0}", target]}";
    }

    /// <summary>
    /// A null verdict yields no chip at all. Any other unrecognised verdict gets the grey "none"
    /// style with its localized label.
    /// </summary>
    private string Chip(string? verdict) =>
        verdict is null ? "" : $"<span class=\"chip {VerdictClass(verdict)}\">{E(_text.VerdictLabel(verdict))}</span>";

    /// <summary>
    /// With no kind, the class attribute is just "kpi" plus a trailing space, so the value keeps
    /// the default colour.
    /// </summary>
    private static string Kpi(string label, string value, string? kind = null) =>
        $"<div class=\"kpi {kind}\"><strong>{E(value)}</strong><span>{E(label)}</span></div>";

    /// <summary>
    /// Maps the three known verdicts to CSS classes. Everything else, including null, becomes
    /// "none".
    /// </summary>
    private static string VerdictClass(string? verdict) => verdict switch
    {
        "Pass" => "pass",
        "Warning" => "warn",
        "Fail" => "fail",
        _ => "none",
    };

    private readonly IStringLocalizer _localizer;
    private readonly JobText _text;

    /// <summary>
    /// JobText is built on the same localizer, so verdict and kind labels share its translations.
    /// </summary>
    public JobReportHtml(IStringLocalizer localizer)
    {
        _localizer = localizer;
        _text = new JobText(_localizer);
    }

    /// <summary>
    /// A kind that parses as a JobNodeKind gets its localized label. Anything that does not parse
    /// falls back to the raw kind string.
    /// </summary>
    private string? KindLabel(string? kind) => Enum.TryParse<Jalsavo.DataVault.Entities.Business.Jobs.JobNodeKind>(kind, out var parsed) ? _text.KindLabel(parsed) : kind;

    /// <summary>
    /// Any status other than the three listed, including null, is reported as Draft.
    /// </summary>
    private string StatusLabel(string? status) => status switch
    {
        "Completed" => _localizer["Completed"],
        "InProgress" => _localizer["In progress"],
        "Aborted" => _localizer["Aborted"],
        _ => _localizer["Draft"],
    };

    /// <summary>An acknowledgement's answer – <c>true</c> a confirmation, a yes/no instruction's
    /// own answer, an operator-typed number – shown as the inspector entered it.</summary>
    private string? AnswerLabel(string? answer) => answer switch
    {
        "true" => _localizer["Confirmed"],
        "yes" => _localizer["Yes"],
        "no" => _localizer["No"],
        _ when double.TryParse(answer, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var number) => JobText.Number(number, null),
        _ => answer,
    };

    /// <summary>A metric as a column header – its name and unit (<c>Wavelength [nm]</c>).</summary>
    private static string MetricHeader(PorterJobMetric metric) => string.IsNullOrWhiteSpace(metric.Unit) ? metric.Name : metric.Name + " [" + metric.Unit + "]";

    /// <summary>
    /// Converts to the local time zone before formatting. A null input stays null, which the facts
    /// filter relies on.
    /// </summary>
    private static string? Time(DateTimeOffset? value, CultureInfo culture) => value?.ToLocalTime().ToString("g", culture);

    /// <summary>
    /// Null becomes an empty string, so callers can pass optional values directly.
    /// </summary>
    private static string E(string? value) => WebUtility.HtmlEncode(value ?? "");
}
