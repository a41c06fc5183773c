/*
 * A named part with a list of points, each placed at X and Y, plus an optional image file id and
 * string metadata; Name must be set when it is created.
 */
namespace Jalsavo.DataVault.Entities.Business.Jobs;

public record Part
{
	public string? Identifier { get; set; }

	public required string Name { get; set; }
	public DateTime LastModified { get; set; }

	/// <summary>
	/// Reserved image link.
	/// </summary>
	public string? ImageFileId { get; set; }

	public List<PartPoint> Points { get; set; } = [];

	public Dictionary<string, string> Metadata { get; set; } = [];
}
