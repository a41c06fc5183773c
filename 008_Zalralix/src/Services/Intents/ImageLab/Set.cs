using System.ComponentModel;
using System.Text.Json;
using Zalralix.Services.ImageLab;
using Jalsavo.DataVault.Entities.Business.ImageLab;

namespace Zalralix.Services.Intents.ImageLab;

// Replaces the Image Lab's source and/or steps.
//
// What is handed over is judged as a whole before the lab is touched: if any measurement, recipe or
// step in it does not resolve, the lab is left exactly as it was. A recipe or steps change also asks
// for the lab's own unsaved step edits to be discarded explicitly.

public sealed record ImageLabStepInput(
	[property: Description("Step type id from list_image_lab_steps, e.g. \"median-blur\" or \"ext.myproject.mystep\".")]
	string TypeId,
	[property: Description("Parameter values by name as list_image_lab_steps lists them; omitted ones keep the step's default. Enum values may be given by name.")]
	JsonElement? Parameters = null,
	[property: Description("Whether the step runs (default true).")]
	bool Enabled = true);

public sealed class SetImageLabHandler(
	ImageLabSessions sessions,
	IImageRecipeService recipes,
	ImageLabStepRegistry registry) : IntentHandler<SetImageLab>
{
	protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(SetImageLab intent, IntentContext context)
	{
		var (session, problem) = sessions.Find(context.Scope);
		if (session is null)
			return [Prerequisite.Unmet("lab", problem)];

		if (intent.Source is null && intent.Recipe is null && intent.Steps is null)
			return [Prerequisite.Unmet("change", "Give source, recipe or steps.")];

		// Both would replace the same step list, so accepting both would leave it unclear which
		// one wins.
		if (intent.Recipe is not null && intent.Steps is not null)
			return [Prerequisite.Unmet("change", "Give either recipe or steps, not both.")];

		// A project's step kind may be defined by project code that has not run on this server yet;
		// resolve it before saying a step id is unknown.
		await registry.EnsureProjectStepsLoaded();

		// Everything is resolved before anything is applied, so a bad value cannot leave the lab with
		// one part replaced and the others not. And the unsaved-edits question is asked only once the
		// rest of the handover is known to be good - no point discarding edits for a measurement that
		// does not exist.
		var (change, error) = await Change(intent, session);
		if (change is null)
			return [Prerequisite.Unmet("change", error!)];

		// Only a recipe or steps change replaces the lab's steps; a source-only change passes even
		// with unsaved edits.
		if ((intent.Recipe is not null || intent.Steps is not null)
			&& session.HasUnsavedSteps
			&& !intent.DiscardChanges)
			return [Prerequisite.Unmet("unsaved", "The lab's steps have changes the user did not save; ask the user, then pass discardChanges: true to replace them.")];

		return [];
	}

	protected override async Task RunAsync(SetImageLab intent, IntentContext context)
	{
		var session = sessions.Find(context.Scope).Session!;
		// Change is resolved a second time from the intent, not carried over from CheckAsync; the
		// null-forgiving use below relies on that result matching the one the check accepted.
		var (change, _) = await Change(intent, session);

		context.Step("change the Image Lab: "
			+ (intent.Source is not null ? "source " : "")
			+ (intent.Recipe is not null ? "recipe " : "")
			+ (intent.Steps is not null ? "steps" : ""));

		await session.Apply(change!);
		context.Output["lab"] = await session.Describe();
	}

	// The chosen source id, if any, goes into the change so Apply can assign it to the lab.
	private async Task<(ImageLabChange? Change, string? Error)> Change(SetImageLab intent, IImageLabSession session)
	{
		string? sourceId = null;
		if (intent.Source is not null)
		{
			// Choosing a source needs the measurements the lab shows; an empty list is reported
			// here rather than as an unmatched id.
			if (session.Sources.Count == 0)
				return (null, "The lab shows no measurement, so it has no sources to choose from.");

			var (source, error) = ImageLabMeasurements.Choose(session.Sources, intent.Source, "The lab's measurement");
			if (source is null)
				return (null, error);
			sourceId = source.Id;
		}

		if (intent.Recipe is not null)
		{
			var (recipe, loaded, error) = await ImageLabIntentSupport.Find(recipes, intent.Recipe);
			if (recipe is null)
				return (null, error);
			// A recipe that resolves can still name step kinds the registry lacks; it is refused
			// rather than loaded with holes.
			var missing = ImageLabRecipeCodec.Load(recipe, registry).MissingStepsMessage();
			// A recipe carries its own steps, so once it is found nothing below runs; only the
			// source id is combined with it.
			return missing is not null
				? (null, $"The recipe contains {missing}.")
				: (new ImageLabChange(SourceId: sourceId, Recipe: recipe, RecipeLoaded: loaded), null);
		}

		if (intent.Steps is not null)
		{
			// Every step input is checked and all problems are joined into one message, so one bad
			// id does not hide the others.
			var (steps, problems) = ImageLabIntentSupport.ToRecipeSteps(intent.Steps, registry);
			if (problems.Count > 0)
				return (null, string.Join(" ", problems));

			// The domain's loading (defaults for what is not said, missing steps reported) is the
			// one implementation; a step naming nothing known must not create a lab that cannot show.
			// RecipeLoaded stays false.
			var load = ImageLabRecipeCodec.Load(new ImageRecipe { Name = "MCP", Steps = steps }, registry);
			var missing = load.MissingStepsMessage();
			return missing is not null
				? (null, $"The steps contain {missing}.")
				: (new ImageLabChange(SourceId: sourceId, Steps: load.Steps), null);
		}

		// Reached only for a source-only change, since CheckAsync requires at least one of source,
		// recipe or steps.
		return (new ImageLabChange(SourceId: sourceId), null);
	}
}
