namespace Zalralix.Services.Ai.Analysis;

/// <summary>One requested device group's capability roll-up.</summary>
public sealed record CapabilityGroup(string Group, Capability Capability, string Assessment);
