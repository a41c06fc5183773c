/*
 * A named, ordered list of recipe steps, with creation and update times that both default to UTC
 * now.
 */
namespace Jalsavo.DataVault.Entities.Business.ImageLab;

public class ImageRecipe
{
	public string? Identifier { get; set; }

	public string Name { get; set; } = "";
	public List<ImageRecipeStep> Steps { get; set; } = [];
	public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
	public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}
