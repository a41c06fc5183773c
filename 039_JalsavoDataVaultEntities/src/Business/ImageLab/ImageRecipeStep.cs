/*
 * One recipe step: a type id, an enabled flag that is on by default, and parameters kept as a JSON
 * string that defaults to an empty object.
 */
namespace Jalsavo.DataVault.Entities.Business.ImageLab;

public class ImageRecipeStep
{
	public string TypeId { get; set; } = "";
	public bool Enabled { get; set; } = true;
	public string ParametersJson { get; set; } = "{}";
}
