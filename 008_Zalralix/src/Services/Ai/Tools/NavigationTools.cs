/*
 * Exposes window navigation to the chat model as three read-access tools: listing targets,
 * navigating, and going back. Each call first turns the optional window argument and the chat's
 * session key into a navigation scope, falling back to "app". Listing reads targets straight from
 * the navigation handler. Navigate and back go through the intent runner with an AI origin, and
 * all three tools return plain text for the model.
 */
using System.ComponentModel;
using Microsoft.Extensions.AI;
using Zalralix.Services.Intents;
using Zalralix.Services.Intents.Navigation;

namespace Zalralix.Services.Ai.Tools;

/// <summary>Shows a view the way the user would ("open the first tab", "go back") by submitting the same intents the user's own actions do. Navigation only reads state.</summary>
public sealed class NavigationTools(IIntentRunner runner, INavigationSurfaces surfaces, NavigateHandler navigation) : AiToolset
{
    /// <summary>
    /// Shared by the window parameter of all three tools, so the model gets one explanation of
    /// scopes and of the fallback when it leaves the argument out.
    /// </summary>
    private const string WindowDescription =
        "Navigation scope of the window to act in, as shown in the application state (e.g. measurement:3f2a1b). Omit it to use the window that hosts this chat, or the only open one.";

    [AiTool("list_navigation_targets", "List navigation targets", AiToolAccess.Read)]
    [Description(
        "Lists the views navigate can show from a window: its own sections, tabs and dialogs first, then windows that open from anywhere, each with what it needs.")]
    private string ListTargets(
        AIFunctionArguments arguments,
        [Description(WindowDescription)] string? window = null)
    {
        // Resolved once and printed first, so the model can tell which window the list belongs to,
        // for example measurement:3f2a1b rather than app.
        var scope = Scope(window, arguments);
        var lines = new System.Text.StringBuilder();
        lines.AppendLine($"Navigation scope: {scope}");
        foreach (var target in navigation.Available(scope))
            lines.AppendLine($"- {target.Name}: {target.Description}");
        // TrimEnd removes the newline that AppendLine leaves after the last entry. When there are
        // no targets, only the scope line remains.
        return lines.ToString().TrimEnd();
    }

    [AiTool("navigate", "Navigate", AiToolAccess.Read)]
    [Description(
        "Shows a view the way the user would: a section of the table window (target section, value Comparisons), a details tab (target details-tab), the comparison window (target compare), a measurement's details (target measurement-details, measurementId), the Image Lab (target image-lab), the export dialog (target export), a table (target table, bundleId), settings and the other windows. Call list_navigation_targets for the full list. When something is missing the result says what, e.g. to select measurements first.")]
    private async Task<string> NavigateAsync(
        AIFunctionArguments arguments,
        [Description("Navigation target, e.g. section, details-tab, compare, measurement-details, image-lab, export, table, settings, home.")] string target,
        [Description("Target-specific value: the section name for section, the tab name for details-tab.")] string? value = null,
        [Description("Table (bundle) id, for target table.")] string? bundleId = null,
        [Description("Measurement id, for measurement-details and image-lab.")] string? measurementId = null,
        [Description(WindowDescription)] string? window = null)
    {
        // The resolved scope travels with the intent through IntentStart.Ai. The runner's summary
        // is returned unchanged, so any message about what is missing reaches the model as given.
        var result = await runner.RunAsync(new Navigate(target, value, bundleId, measurementId), IntentStart.Ai(Scope(window, arguments)));
        return result.Summary();
    }

    [AiTool("navigate_back", "Go back", AiToolAccess.Read)]
    [Description("Returns a window to the view it showed before (section or tab). Only views are restored; nothing that was saved or exported runs again.")]
    private async Task<string> Back(
        AIFunctionArguments arguments,
        [Description(WindowDescription)] string? window = null)
    {
        var outcome = await runner.BackAsync(Scope(window, arguments), IntentOrigin.Ai);
        // A fixed sentence replaces the summary on success. On failure the outcome's own summary
        // explains why.
        return outcome.Succeeded ? "Back to the previous view." : outcome.Summary();
    }

    /// <summary>The scope of the window resolved for this session, or "app" when none resolves.</summary>
    private string Scope(string? window, AIFunctionArguments arguments)
        => surfaces.Resolve(window, AiToolContext.GetSessionKey(arguments))?.Scope ?? "app";
}
