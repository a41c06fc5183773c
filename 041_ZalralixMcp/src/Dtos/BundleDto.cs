/*
 * Immutable record for a bundle's id, name, last access time and metric count, with nullable
 * init-only measurement and project details.
 */
namespace Zalralix.Mcp.Dtos;

public sealed record BundleDto
(
	string Id,
	string Name,
	DateTime LastAccessed,
	int MetricCount
)
{
	public int? MeasurementCount { get; init; }

	public DateTimeOffset? Created { get; init; }

	public string? Project { get; init; }

	public IReadOnlyList<string>? MeasurementProjects { get; init; }

	public bool? MoreMeasurementProjects { get; init; }

	public const int MaxProjects = 10;
}
