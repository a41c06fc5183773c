using System;
using System.Threading.Tasks;

namespace Zalralix.Services.Ai.Windows;

/// <summary>
/// A window the AI can read and operate: its open <em>instance</em>, the thing the user is
/// looking at.
/// </summary>
/// <remarks>
/// A window class derives from this, declares what it is with <see cref="AiWindowAttribute"/> and a
/// <see cref="System.ComponentModel.DescriptionAttribute"/>, and registers itself with the
/// <see cref="IAiWindowRegistry"/> for as long as it is open. A class without the attribute fails
/// against <see cref="Kind"/> the first time one of its instances is resolved.
/// </remarks>
public abstract class AiWindow
{
    /// <summary>
    /// Random, not sequential: prompts and transcripts carry the id, where a counter would hand
    /// the same id to a different window, and the AI would act on the wrong one. Six hex digits
    /// aren't unique application-wide - the tools match on this id and the kind together.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString("N")[..6];

    /// <summary>
    /// Shown to the model next to the id in state listings and in the lists of open windows in
    /// error messages.
    /// </summary>
    public abstract string Title { get; }

    /// <summary>
    /// Resolved through the shared cache, so reading it on every call costs one dictionary lookup
    /// after the first.
    /// </summary>
    public AiWindowKind Kind => AiWindowKind.Of(GetType());

    /// <summary>
    /// Which chat session hosts this window, so a tool aimed at "the window this chat sits in"
    /// knows which one that is. <c>null</c> for a window that doesn't host any.
    /// </summary>
    public virtual string? SessionKey => null;

    /// <summary>
    /// Describes what the window shows now - its inputs, what is selected, what it produced - in
    /// plain text. It should answer "what is on screen" and nothing broader.
    /// </summary>
    public abstract string DescribeState();

    /// <summary>Runs an action on the window's UI thread.</summary>
    protected abstract Task Dispatch(Func<Task> action);

    /// <summary>
    /// Reads <paramref name="action"/>'s result off the window's UI thread, for tools that have to
    /// return something. An action that only mutates should go through <see cref="Dispatch"/> instead.
    /// </summary>
    protected async Task<T> OnUiThread<T>(Func<Task<T>> action)
    {
        // The default is only a placeholder until Dispatch has run the action, which assigns the
        // real value.
        var result = default(T)!;
        // The lambda writes to the captured local, so the result is only set once the Task that
        // Dispatch returns completes.
        await Dispatch(async () => result = await action());
        return result;
    }

    /// <summary>
    /// Wraps a synchronous reader so that it runs inside Dispatch too, not on the calling thread.
    /// </summary>
    protected Task<T> OnUiThread<T>(Func<T> action) => OnUiThread(() => Task.FromResult(action()));
}
