/*
 * Holds one metric's unit, its optional Lsl, Usl and Scope values, and a read-only list of
 * per-group capability entries.
 */
namespace Zalralix.Services.Ai.Analysis;

public sealed record CapabilityResult(string Metric, string Unit, double? Lsl, double? Usl, string? Scope, IReadOnlyList<CapabilityGroup> Groups);
