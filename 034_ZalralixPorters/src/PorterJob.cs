namespace Zalralix.Porters;

/// <summary>
/// A finished or running job as a <see cref="PorterJobExporter"/> sees it: metadata, header fields,
/// the metrics its readings carry, job-wide rules and the steps in template order.
/// </summary>
public sealed record PorterJob
{
    public String Id { get; init; } = "";
    public String Name { get; init; } = "";
    public String TemplateName { get; init; } = "";
    public Int32 TemplateVersion { get; init; }
    public String Status { get; init; } = "";
    /// <summary>Pass, Warning or Fail; <c>null</c> while nothing was evaluated.</summary>
    public String? Verdict { get; init; }
    public String? Operator { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? StartedAt { get; init; }
    public DateTimeOffset? CompletedAt { get; init; }
    public IReadOnlyList<PorterJobField> Header { get; init; } = [];
    public IReadOnlyList<PorterJobMetric> Metrics { get; init; } = [];
    public IReadOnlyList<PorterJobStep> Steps { get; init; } = [];
    /// <summary>Job-wide rules, not bound to a step.</summary>
    public IReadOnlyList<PorterJobRule> Rules { get; init; } = [];

    /// <summary>Every step depth first: a step comes before its children, siblings keep template order.</summary>
    public IEnumerable<PorterJobStep> AllSteps() => Steps.SelectMany(Walk);

    private static IEnumerable<PorterJobStep> Walk(PorterJobStep step) => step.Children.SelectMany(Walk).Prepend(step);
}

/// <summary>One header field of the job: its id, label and the value entered (null when left empty).</summary>
public sealed record PorterJobField(String Id, String Label, String? Value);

/// <summary>A metric the job's readings carry values for.</summary>
public sealed record PorterJobMetric(String Id, String Name, String? Unit);
