using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Zalralix.Services.Intents.Navigation;

/// <summary>
/// A screen that publishes what the operator can navigate to from it. The target list is DATA
/// the navigation handler resolves, never a route hand-written into the handler.
/// </summary>
/// <remarks>
/// Each instance gets its own <see cref="Scope"/>, so two open instances of the same screen
/// are told apart.
/// </remarks>
public sealed class NavigationSurface
{
    public NavigationSurface(
        string kind,
        string title,
        string sessionKey,
        Func<Func<Task>, Task> dispatch,
        IReadOnlyList<NavigationTarget> targets)
    {
        _dispatch = dispatch;
        // Six hex digits of a new GUID, e.g. "report:3f9a1c"; short enough to show, and two
        // instances of the same kind differ with high probability.
        Scope = kind + ":" + Guid.NewGuid().ToString("N")[..6];
        Kind = kind;
        Title = title;
        SessionKey = sessionKey;
        Targets = targets;
    }

    /// <summary>
    /// This instance's intent scope: the kind followed by a short random suffix, announced when
    /// the surface is closed.
    /// </summary>
    public string Scope { get; }

    /// <summary>
    /// What this surface is for — the term a navigation step names when it opens something in it.
    /// </summary>
    public string Kind { get; }

    /// <summary>
    /// The title the surface is presented under.
    /// </summary>
    public string Title { get; }

    /// <summary>
    /// The key under which the surface keeps its per-tab state; used to pick a surface when no
    /// scope is given.
    /// </summary>
    public string SessionKey { get; }

    /// <summary>
    /// What the operator can navigate to from this screen.
    /// </summary>
    public IReadOnlyList<NavigationTarget> Targets { get; }

    /// <summary>
    /// First match wins when a surface publishes a name twice.
    /// </summary>
    public NavigationTarget? Find(string name)
        => Targets.FirstOrDefault(target => target.Name == name);

    /// <summary>
    /// Runs work on <b>this surface's own context</b>, through the dispatcher the owner supplied.
    /// </summary>
    public Task Dispatch(Func<Task> action) => _dispatch(action);

    /// <summary>
    /// Presents the screen over everything else. Null where the surface has no standing window
    /// to raise.
    /// </summary>
    public Func<Task>? BringForward { get; init; }

    /// <summary>Closes the window; null for a window that cannot be closed from outside.</summary>
    public Func<Task>? Close { get; init; }

    /// <summary>What the surface shows, as a caller outside the window sees it.</summary>
    public Task<WindowView> View() => Task.FromResult(new WindowView(Scope, Kind, Title));

    private readonly Func<Func<Task>, Task> _dispatch;
}
