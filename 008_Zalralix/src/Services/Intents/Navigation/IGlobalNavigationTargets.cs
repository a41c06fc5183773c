/*
 * Exposes a read-only list of navigation targets available globally.
 */
namespace Zalralix.Services.Intents.Navigation;

public interface IGlobalNavigationTargets
{
    IReadOnlyList<NavigationTarget> Targets { get; }
}
