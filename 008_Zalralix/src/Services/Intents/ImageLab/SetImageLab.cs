/*
 * Declares the write intent that changes the open Image Lab. It can pick an image source, load a
 * recipe or replace the steps. Every parameter defaults to null or false, so a caller names only
 * what it changes. The record is an ICodeCarryingIntent, so its steps can mark it as carrying
 * code.
 */
using System.ComponentModel;
using Zalralix.Services.ImageLab;

namespace Zalralix.Services.Intents.ImageLab;

/// <summary>
/// Changes what the user is looking at: the image source, the recipe, or its steps in place of the current
/// ones.
/// </summary>
[Intent("set_image_lab", "Change the open Image Lab", Access = IntentAccess.Write)]
[Description("Changes the Image Lab open in a window, where the user sees it: selects an image source of " +
	"its measurement, loads a recipe, or replaces its steps, then runs them and returns the lab as " +
	"get_image_lab does. Steps the user changed and did not save are not replaced unless discardChanges " +
	"is true. Steps with a C# script need the key's right 'Code'.")]
public sealed record SetImageLab(
	[property: Description("Source id or label of the lab's measurement (get_image_lab lists them).")]
	string? Source = null,
	[property: Description("Recipe id or exact name to load (list_image_recipes).")]
	string? Recipe = null,
	[property: Description("Steps to put in place of the current ones, as save_image_recipe takes them.")]
	List<ImageLabStepInput>? Steps = null,
	[property: Description("Replace steps the user changed and did not save.")]
	bool DiscardChanges = false)
	: IIntent, ICodeCarryingIntent
{
	/// <summary>
	/// Steps may be null here. Whether the intent counts as carrying code is decided by
	/// ImageLabIntentSupport.CarriesCode from the steps alone.
	/// </summary>
	bool ICodeCarryingIntent.CarriesCode => ImageLabIntentSupport.CarriesCode(Steps);
}
