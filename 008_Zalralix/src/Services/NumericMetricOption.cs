namespace Zalralix.Services;

/// <summary>A single-number metric a classifier may use, and the label it is offered under.</summary>
public sealed record NumericMetricOption(string Id, string Label);
