/*
 * Register returns an IDisposable. Surfaces are found by scope or resolved by scope and session
 * key, and the Closed event carries a string.
 */
namespace Zalralix.Services.Intents.Navigation;

public interface INavigationSurfaces
{
    IDisposable Register(NavigationSurface surface);
    IReadOnlyList<NavigationSurface> Surfaces { get; }
    NavigationSurface Find(string scope);
    NavigationSurface Resolve(string scope, string sessionKey);
    event Action<string>? Closed;
}
