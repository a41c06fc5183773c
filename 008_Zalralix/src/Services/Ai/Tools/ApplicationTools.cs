using System.ComponentModel;
using Microsoft.Extensions.AI;
using Zalralix.Services.Ai.Windows;

namespace Zalralix.Services.Ai.Tools;

/// <summary>
/// Tools about the application itself rather than any part of it: what is on screen.
/// </summary>
public sealed class ApplicationTools(IAiWindowRegistry windows) : AiToolset
{
    /// <summary>
    /// Read access, so it runs inside the turn without asking the user. It passes the session key
    /// so that the window hosting this chat is marked in the snapshot.
    /// </summary>
    [AiTool("get_application_state", "Inspect open windows", AiToolAccess.Read)]
    [Description("Returns a fresh snapshot of the open application windows: their ids, what they show, the current selection, section, search and filters. Every user message already starts with such a snapshot; call this after you changed the UI or when the user may have changed it since.")]
    private string GetApplicationState(AIFunctionArguments arguments) =>
        windows.Describe(AiToolContext.GetSessionKey(arguments));
}
