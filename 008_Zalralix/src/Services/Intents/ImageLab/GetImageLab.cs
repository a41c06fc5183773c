/*
 * Reports the Image Lab session found for the caller's scope by placing its description under the
 * "lab" output key. CheckAsync and RunAsync each look the session up with the same scope. The
 * check turns a failed lookup into an unmet "lab" prerequisite carrying the lookup's message.
 * RunAsync assumes the lookup succeeds, which the check tests.
 */
using System.ComponentModel;
using Zalralix.Services.ImageLab;

namespace Zalralix.Services.Intents.ImageLab;

/// <summary>
/// Shows what the user sees: the images and steps in the Image Lab window, where the user works.
/// </summary>
[Intent("get_image_lab", "Show the open Image Lab", Access = IntentAccess.Read)]
[Description("Returns the Image Lab open in a window (window: the table window's scope from list_windows; " +
	"omitted, the only lab open): its measurement, image sources and the selected one, the image size and " +
	"pixel size, the loaded recipe, its steps with their parameters, whether the steps have unsaved " +
	"changes, and every stage's metrics, warnings and errors of the last run.")]
public sealed record GetImageLab : IIntent;

public sealed class GetImageLabHandler(ImageLabSessions sessions) : IntentHandler<GetImageLab>
{
	protected override ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(GetImageLab intent,
		IntentContext context)
	{
		// Only whether Find returned an error matters here; the session itself is discarded.
		var (_, error) = sessions.Find(context.Scope);
		// An empty list means nothing is unmet. The cast gives both arms of the conditional one
		// type.
		return ValueTask.FromResult(error == null
			? (IReadOnlyList<Prerequisite>)Array.Empty<Prerequisite>()
			: [Prerequisite.Unmet("lab", error)]);
	}

	protected override async Task RunAsync(GetImageLab intent, IntentContext context)
	{
		var (session, _) = sessions.Find(context.Scope);
		// The null-forgiving operator relies on the lookup having succeeded.
		context.Output["lab"] = await session!.Describe();
	}
}
