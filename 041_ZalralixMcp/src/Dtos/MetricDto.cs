/*
 * Immutable record carrying a metric's id, name, unit, data type and category.
 */
namespace Zalralix.Mcp.Dtos;

public sealed record MetricDto
(
	string Id,
	string Name,
	string Unit,
	string DataType,
	string Category
);
