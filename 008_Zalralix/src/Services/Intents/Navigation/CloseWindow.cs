/*
 * Closes one shell surface chosen by its Scope value. CheckAsync looks the value up in the current
 * surface list and refuses a surface that is missing, one without a Close action, or the only one
 * left. RunAsync finds the surface again, captures its view, logs a step, dispatches Close and
 * returns the captured view.
 */
namespace Zalralix.Services.Intents.Navigation;
/// <summary>Closes one dismissible surface in the shell.</summary>
[Intent("close_window", "Close a window", Access = IntentAccess.Write, History = IntentHistory.None)]
[Description("Closes one open Zalralix window, e.g. a table window, by its window value from list_windows. The last open window is not closed: navigate home instead.")]
public sealed record CloseWindow([property: Description("The window to close: its window value from list_windows, e.g. measurement:3f2a1b.")] string WindowId) : IIntent;
/// <summary><see cref="CloseWindow"/>: refuses a missing window and the last open one.</summary>
public sealed class CloseWindowHandler(INavigationSurfaces surfaces) : IntentHandler<CloseWindow>
{
    /// <inheritdoc />
    protected override ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(
        CloseWindow intent,
        IntentContext context)
    {
        var shown = surfaces.Surfaces;
        // The arm order picks the message: a lone open window with no Close action is reported as
        // not closable from outside, not as the last window.
        IReadOnlyList<Prerequisite> problem = shown.FirstOrDefault(surface => surface.Scope == intent.WindowId)
            switch
            {
                null => [Prerequisite.Unmet("window",
                    $"There is no open window '{intent.WindowId}'. Open windows: {(shown.Count == 0 ? "none" : string.Join(", ", shown.Select(surface => surface.Scope)))}.")],
                { Close: null } => [Prerequisite.Unmet("window",
                    $"The window '{intent.WindowId}' cannot be closed from outside.")],
                _ when shown.Count == 1 => [Prerequisite.Unmet("window",
                    "This is the last open Zalralix window; closing it would end Zalralix. Use navigate with target home to return to the start window instead.")],
                _ => [Prerequisite.Met("window")],
            };
        return ValueTask.FromResult(problem);
    }
    /// <inheritdoc />
    protected override async Task RunAsync(CloseWindow intent, IntentContext context)
    {
        // The surface can disappear between the check and the run, so a missing one throws here.
        var surface = surfaces.Find(intent.WindowId)
            ?? throw new InvalidOperationException($"The window '{intent.WindowId}' closed meanwhile.");
        // Read before closing, so the output still describes the window that went away.
        var view = await surface.View();
        context.Step($"close {surface.Kind} {view.Table ?? surface.Title}");
        // The ! relies on CheckAsync having refused a surface whose Close is null.
        await surface.Dispatch(surface.Close!);
        context.Output["closed"] = view;
    }
}
