using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Zalralix.Services.Intents.Navigation;

/// <summary>
/// Sends the operator to a screen. There is exactly one <c>navigate</c>; the current scope's
/// surface (<see cref="INavigationSurfaces"/>) and the app-wide targets together resolve which
/// names mean something here, and a name that resolves to neither is refused.
/// </summary>
public sealed class NavigateHandler : IntentHandler<Navigate>
{
    /// <summary>
    /// Resolved per call, so a surface registered or closed between check and run is picked up by
    /// whichever call sees it.
    /// </summary>
    private readonly INavigationSurfaces _surfaces;
    private readonly IGlobalNavigationTargets _globals;

    public NavigateHandler(INavigationSurfaces surfaces, IGlobalNavigationTargets globals)
    {
        _surfaces = surfaces;
        _globals = globals;
    }

    /// <summary>
    /// An unknown target is refused with the names that are available here; otherwise the
    /// screen's requirements are checked first, then the store's.
    /// </summary>
    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(Navigate intent, IntentContext context)
    {
        var (surface, target) = Resolve(intent, context);
        if (target is null)
        {
            var known = string.Join(", ", KnownTargets(context).Order());
            return [Prerequisite.Unmet("target",
                $"'{intent.Target}' is not a navigation target here. Available: {known}.")];
        }

        // The screen's requirements first, on the screen's own context (inline for an app-wide
        // target, through the surface's dispatch otherwise), so the store's are checked only
        // once the screen's are met.
        var prerequisites = Array.Empty<Prerequisite>().AsEnumerable();
        // An app-wide target always resolves with a null surface, so its check runs inline on the
        // caller's context.
        if (target.Check is not null && surface is null)
        {
            prerequisites = [.. target.Check(intent)];
        }
        else if (target.Check is not null)
        {
            // The captured list is assigned inside the dispatched work; it is read only after the
            // dispatch completes.
            await surface!.Dispatch(() =>
            {
                prerequisites = [.. target.Check(intent)];
                return Task.CompletedTask;
            });
        }

        // The store is consulted only when every screen requirement holds; with no screen check
        // the empty list counts as all satisfied.
        if (target.CheckStore is not null && prerequisites.All(prerequisite => prerequisite.Satisfied))
        {
            // A malformed request rides through on the screen's own refusal alone.
            var checks = prerequisites.ToList();
            checks.AddRange(await target.CheckStore(intent));
            prerequisites = checks;
        }

        return [.. prerequisites];
    }

    protected override async Task RunAsync(Navigate intent, IntentContext context)
    {
        // Resolved again rather than reused from the check, so a surface closed in between falls
        // back to an app-wide target of the same name or throws.
        var (surface, target) = Resolve(intent, context);
        if (target is null)
        {
            throw new InvalidOperationException($"'{intent.Target}' is not a navigation target here.");
        }

        // Set before opening, so undo treats the exchange per the target even if opening fails.
        context.History = target.History;
        context.Step($"open {target.Name}" + (surface is null ? "" : $" in {surface.Kind}"));
        if (surface is null)
        {
            await target.Open(intent, context);
        }
        else
        {
            await surface.Dispatch(() => target.Open(intent, context));
        }
    }

    /// <summary>
    /// A surface's own targets first, then the app-wide ones for whatever it did not name —
    /// a name both publish is shown once.
    /// </summary>
    public IEnumerable<NavigationTarget> Available(string scope)
    {
        var own = _surfaces.Find(scope)?.Targets ?? [];
        // A surface's own target shadows an app-wide one of the same name, matching the order
        // Resolve tries them in.
        var global = _globals.Targets.Where(global => own.All(target => target.Name != global.Name));
        return own.Concat(global);
    }

    private (NavigationSurface? Surface, NavigationTarget? Target) Resolve(Navigate intent, IntentContext context)
    {
        var surface = _surfaces.Find(context.Scope);
        var target = surface?.Find(intent.Target);
        // A name found on the surface wins; otherwise the surface is dropped so an app-wide target
        // runs without its dispatch.
        return target is not null
            ? (surface, target)
            : (null, _globals.Targets.FirstOrDefault(target => target.Name == intent.Target));
    }

    private IEnumerable<string> KnownTargets(IntentContext context)
        => Available(context.Scope).Select(target => target.Name);
}
