/*
 * Renders one job as a clickable row: a status icon, the job name with its template name, up to
 * two header values, a timestamp and the operator. On the right sit a progress bar or an aborted
 * label, a verdict badge, an optional delete button and a chevron. OnParametersSet recomputes the
 * step counts on every parameter change by evaluating the job and counting the non-group template
 * steps that the evaluation marks complete. Those counts feed both the bar width and the
 * done/total figure. A click anywhere opens the job, while the delete button keeps its own click
 * from reaching the row.
 */
using System.Linq;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Jobs;
using Zalralix.Services.Jobs;

namespace Zalralix.Components.Jobs;

/// <summary>One job as a list row. Open is the whole row; the icon states the job's
/// status and the badge carries a finished job's verdict. The progress figure shows
/// only while the job is not yet finished or aborted.</summary>
public class JobRow : ComponentBase
{
    /// <summary>
    /// Also embedded in Dot, so separator spans inserted as raw markup carry the same scoping
    /// attribute as the built elements.
    /// </summary>
    private const string Scope = "b-sq7gpoxyta";

    /// <summary>
    /// Kept as raw markup rather than text, so the span and its class render as HTML instead of
    /// escaped characters.
    /// </summary>
    private const string Dot = $"<span class=\"dot\" {Scope}>·</span>";

    [Parameter, EditorRequired]
    public Job Job { get; set; } = null!;

    [Parameter]
    public EventCallback OnOpen { get; set; }

    [Parameter]
    public EventCallback OnDelete { get; set; }

    /// <summary>The delete button shows only when this is set and a delete handler
    /// is given.</summary>
    [Parameter]
    public bool ShowActions { get; set; }

    [Inject]
    private IStringLocalizer<Global> L { get; set; } = null!;

    private int Done { get; set; }

    private int Total { get; set; }

    /// <summary>
    /// Integer percentage, truncated: 2 of 3 steps gives 200 / 3 = 66. A job with no steps gives 0
    /// instead of dividing by zero.
    /// </summary>
    private int ProgressPercent => Total == 0 ? 0 : Done * 100 / Total;

    protected override void OnParametersSet()
    {
        // Evaluate receives an empty readings dictionary and a tolerance lookup that returns null
        // for every key; only its NodeComplete map is used below.
        var evaluation = JobEvaluator.Evaluate(
            Job, new Dictionary<string, JobReading>(), _ => (ReferenceTolerance?)null);
        // Group nodes are dropped so that only steps are counted. A missing snapshot gives an
        // empty list, so both Total and Done become 0.
        var steps = JobExportBuilder.Walk(Job.TemplateSnapshot?.Nodes ?? [])
            .Where(node => node.Kind != JobNodeKind.Group)
            .ToList();
        Total = steps.Count;
        // A step absent from NodeComplete counts as not done, because GetValueOrDefault returns
        // false for a missing key.
        Done = steps.Count(step => evaluation.NodeComplete.GetValueOrDefault(step.NodeId));
    }

    /// <summary>The class the row's status shows through, named after the verdict for a
    /// completed job.</summary>
    private string StatusClass => Job.Status switch
    {
        JobStatus.Completed => Job.OverallVerdict switch
        {
            JobVerdict.Fail => "fail",
            JobVerdict.Warning => "warn",
            JobVerdict.Pass => "pass",
            _ => "done"
        },
        JobStatus.Aborted => "aborted",
        _ => "running"
    };

    /// <summary>
    /// The row's icon reads the job's status at a glance.
    /// </summary>
    private string StatusIcon => Job.Status switch
    {
        JobStatus.Completed => "clipboard-check",
        JobStatus.Aborted => "circle-slash",
        _ => "loader"
    };

    /// <summary>
    /// Takes header definitions in snapshot order, looks up each value, skips missing or blank ones
    /// and joins the first two with a middle dot. For example, values "A", "", "B", "C" give "A ·
    /// B". Returns null without a snapshot, and an empty string when no value qualifies.
    /// </summary>
    private string? HeaderSummary =>
        Job.TemplateSnapshot == null ? null : string.Join(" · ",
            Job.TemplateSnapshot.HeaderFields
                .Select(definition => Job.HeaderValues.GetValueOrDefault(definition.FieldId))
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Take(2));

    private string When
    {
        get
        {
            // Prefers completion, then start, then creation time, so a finished job shows when it
            // ended.
            var stamp = Job.CompletedAt ?? Job.StartedAt ?? Job.CreatedAt;
            // "g" is the current culture's general short date and short time pattern.
            return stamp.ToString("g");
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "job-row " + StatusClass);
        // The whole row is the open target; the delete button stops its own clicks from reaching
        // this handler.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOpen));
        builder.AddAttribute(3, Scope);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "job-row-status");
        builder.AddAttribute(6, Scope);
        builder.OpenComponent<LucideIcon>(7);
        builder.AddComponentParameter(8, "Name", StatusIcon);
        builder.AddComponentParameter(9, "Size", 18);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(10, " ");

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "job-row-text");
        builder.AddAttribute(13, Scope);

        builder.OpenElement(14, "strong");
        builder.AddAttribute(15, Scope);
        builder.AddContent(16, Job.Name);
        builder.CloseElement();

        builder.AddMarkupContent(17, " ");

        builder.OpenElement(18, "span");
        builder.AddAttribute(19, Scope);
        builder.AddContent(20, Job.TemplateSnapshot?.Name);
        // The summary and its separator are added only when the summary is non-empty, so no
        // dangling dot appears. A null summary from a missing snapshot is skipped the same way.
        var summary = HeaderSummary;
        if (!string.IsNullOrEmpty(summary))
        {
            builder.AddMarkupContent(21, Dot);
            builder.AddContent(22, summary);
        }
        builder.AddMarkupContent(23, Dot);
        builder.AddContent(24, When);
        if (!string.IsNullOrWhiteSpace(Job.Operator))
        {
            builder.AddMarkupContent(25, Dot);
            builder.AddContent(26, Job.Operator);
        }
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(27, " ");

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "job-row-right");
        builder.AddAttribute(30, Scope);

        // Draft and in-progress jobs show the bar and the done/total figure. Aborted jobs show a
        // label instead, and completed jobs show neither.
        if (Job.Status == JobStatus.InProgress || Job.Status == JobStatus.Draft)
        {
            builder.OpenElement(31, "span");
            builder.AddAttribute(32, "class", "job-row-progress");
            builder.AddAttribute(33, Scope);

            builder.OpenElement(34, "span");
            builder.AddAttribute(35, "class", "bar");
            builder.AddAttribute(36, Scope);
            builder.OpenElement(37, "span");
            // Bar width follows ProgressPercent; for example, 3 of 4 steps gives "width: 75%".
            builder.AddAttribute(38, "style", $"width: {ProgressPercent}%");
            builder.AddAttribute(39, Scope);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(40, " ");
            builder.AddContent(41, Done);
            builder.AddContent(42, "/");
            builder.AddContent(43, Total);
            builder.CloseElement();
        }
        else if (Job.Status == JobStatus.Aborted)
        {
            builder.OpenElement(44, "span");
            builder.AddAttribute(45, "class", "job-row-aborted");
            builder.AddAttribute(46, Scope);
            builder.AddContent(47, L["Aborted"].Value);
            builder.CloseElement();
        }

        builder.OpenComponent<VerdictBadge>(48);
        builder.AddComponentParameter(49, "Verdict", Job.OverallVerdict);
        // ShowPending is true only when the job is completed.
        builder.AddComponentParameter(50, "ShowPending", Job.Status == JobStatus.Completed);
        builder.CloseComponent();

        if (ShowActions && OnDelete.HasDelegate)
        {
            builder.OpenElement(51, "button");
            builder.AddAttribute(52, "class", "icon remove");
            builder.AddAttribute(53, "title", L["Delete"].Value);
            // Stops the click propagating to the row's onclick, so deleting does not also open the
            // job.
            builder.AddEventStopPropagationAttribute(54, "onclick", true);
            builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDelete));
            builder.AddAttribute(56, Scope);
            builder.OpenComponent<LucideIcon>(57);
            builder.AddComponentParameter(58, "Name", "trash-2");
            builder.AddComponentParameter(59, "Size", 15);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenComponent<LucideIcon>(60);
        builder.AddComponentParameter(61, "Name", "chevron-right");
        builder.AddComponentParameter(62, "Size", 16);
        builder.CloseComponent();

        builder.CloseElement();

        builder.CloseElement();
    }
}
