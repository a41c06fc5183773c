namespace Zalralix.Services;

/// <summary>One scan not imported and why.</summary>
public sealed record HarvestNotImported(
    string MeasId,
    string Code,
    string Reason);
