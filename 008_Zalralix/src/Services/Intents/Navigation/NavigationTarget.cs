using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zalralix.Services.Intents.Navigation;

/// <summary>
/// A place the <c>navigate</c> intent can send the operator to. What a target points at lives
/// here, as data, not as a verb of its own: the operator asks for "the jobs page", the model
/// picks <c>jobs</c> out of <see cref="NavigationSurface.Targets"/> (or the app-wide targets)
/// and the handler calls <see cref="Open"/>.
/// </summary>
/// <param name="Name">
/// The name the model picks the target by — the intent's <c>target</c> field. Short and
/// distinguishable, because it is what the conversation shows ("open jobs").
/// </param>
/// <param name="Description">
/// What the operator gets from going there — the model's signal for when the target is the
/// right one, so it names a purpose, not a control.
/// </param>
/// <param name="History">
/// How <c>undo</c> treats the exchange that moved the operator there.
/// </param>
/// <param name="Open">
/// Which screen to open — and, for a surface, what to do there. Runs through
/// <see cref="NavigationSurface.Dispatch"/> when the target belongs to a surface, so opening
/// is serialised with everything else that happens on it.
/// </param>
/// <param name="Check">
/// The screen's own requirements for this target — the parameters it cannot run without.
/// Synchronous: it reads the surface's own state and runs on the surface's context (inline
/// for an app-wide target, through the surface's dispatch otherwise). Null where the target
/// has none.
/// </param>
/// <param name="CheckStore">
/// Requirements the screen cannot know, checked after the screen's own <c>Check</c> and only
/// when those are all satisfied. Null where the screen knows them all.
/// </param>
public sealed record NavigationTarget(
    string Name,
    string Description,
    IntentHistory History,
    System.Func<Navigate, IntentContext, Task> Open,
    System.Func<Navigate, IEnumerable<Prerequisite>>? Check = null,
    System.Func<Navigate, Task<IReadOnlyList<Prerequisite>>>? CheckStore = null);
