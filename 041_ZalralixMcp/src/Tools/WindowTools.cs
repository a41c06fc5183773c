/*
 * Gives MCP clients two window tools. One lists the open windows by awaiting every navigation
 * surface's View at once. The other lists the navigation targets for a window scope. It first
 * checks the scope with IntentTools.UnknownWindow, which returns a message for an unknown window,
 * and throws that message as an McpException.
 */
using System.ComponentModel;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Zalralix.Services.Intents.Navigation;

namespace Zalralix.Mcp.Tools;

/// <summary>
/// Lists the open windows: the navigation scopes the other intent tools take and that
/// <c>close_window</c> closes.
/// </summary>
[McpServerToolType]
public sealed class WindowTools (INavigationSurfaces surfaces, NavigateHandler navigation)
{
	[McpServerTool (Name = ToolNames.ListWindows)]
	[Description ("Lists the open Zalralix windows with their navigation scope (the window argument of the intent tools and of close_window). A table window carries its bundleId, the table name, the section and details tab it shows and its selected measurements.")]
	public async Task<IReadOnlyList<WindowView>> ListWindows ()
		=> await Task.WhenAll (surfaces.Surfaces.Select (surface => surface.View ()));

	[McpServerTool (Name = ToolNames.ListNavigationTargets)]
	[Description ("Lists the views navigate can show from a window: its own sections, tabs and dialogs first, then the windows that open from anywhere.")]
	public IReadOnlyList<NavigationTargetDto> ListNavigationTargets (
		[Description ("Navigation scope from list_windows; omitted, only the targets that open from anywhere.")] string? window = null)
	{
		string? unknown = IntentTools.UnknownWindow (surfaces, window);
		if (unknown is not null)
			throw new McpException (unknown);

		// A null window becomes the empty scope, which the parameter description says yields only
		// targets that open from anywhere.
		return [.. navigation.Available (window ?? "").Select (target => new NavigationTargetDto (target.Name, target.Description))];
	}

	public sealed record NavigationTargetDto (string Name, string Description);
}
