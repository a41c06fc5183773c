namespace Zalralix.Services.Jobs;

/// <summary>One axis of the run chart: a scalar that reduces to one number per part.</summary>
public sealed record JobAnalysisMetric(string Id, string Label, string Unit, string? Group = null);

/// <summary>A selectable value on a question-part axis — a choice or a checklist option.</summary>
public sealed record JobAnalysisChoice(string Id, string Name, string? Detail = null);
