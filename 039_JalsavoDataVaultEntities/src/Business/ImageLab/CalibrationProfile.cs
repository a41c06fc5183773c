/*
 * Stores a named scale in micrometers per pixel, an optional width and height, and creation and
 * update times that default to UTC now.
 */
namespace Jalsavo.DataVault.Entities.Business.ImageLab;

public class CalibrationProfile
{
	public string? Identifier { get; set; }

	public string Name { get; set; } = "";
	public double MicrometersPerPixel { get; set; }
	public int? MatchWidth { get; set; }
	public int? MatchHeight { get; set; }
	public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
	public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}
