/*
 * Immutable record holding one metric value by id, name and unit, with optional NonFinite text.
 */
namespace Zalralix.Mcp.Dtos;

public sealed record ValueDto
(
	string MetricId,
	string Name,
	string Unit,
	object? Value,
	string? NonFinite = null
);
