using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Zalralix.Services.Intents.Navigation;

/// <summary>
/// The registry of navigation surfaces: each screen instance registers its surface here and
/// disposes the registration when it goes away.
/// </summary>
public sealed class NavigationSurfaces : INavigationSurfaces
{
    /// <summary>
    /// A surface's scope, announced once when its registration ends — for every ended
    /// registration, whatever its kind.
    /// </summary>
    public event Action<string>? Closed;

    /// <summary>
    /// Every published surface not yet closed, as a snapshot.
    /// </summary>
    public IReadOnlyList<NavigationSurface> Surfaces
    {
        // Copy taken under the lock so callers enumerate freely while registrations change.
        get { lock (_lock) return [.. _surfaces]; }
    }

    /// <summary>
    /// Publishes <paramref name="surface"/>; dispose the returned token to retract it. Disposing
    /// also raises <see cref="Closed"/>, once.
    /// </summary>
    public IDisposable Register(NavigationSurface surface)
    {
        lock (_lock)
        {
            _surfaces.Add(surface);
        }

        // The surface is visible to lookups before the caller holds the token.
        return new Registration(this, surface);
    }

    /// <summary>
    /// The surface for <paramref name="scope"/> when a scope is given. Otherwise the single
    /// surface with the given <paramref name="sessionKey"/>, else the only registered surface;
    /// null when neither is unambiguous.
    /// </summary>
    public NavigationSurface? Resolve(string scope, string? sessionKey)
    {
        var surfaces = Surfaces;
        if (!string.IsNullOrWhiteSpace(scope))
        {
            // An explicit scope that matches nothing returns null rather than falling back to
            // session key or the lone surface.
            return surfaces.FirstOrDefault(surface => surface.Scope == scope);
        }

        // A null session key matches nothing, leaving only the single-surface fallback.
        var own = surfaces.Where(surface => sessionKey is not null && surface.SessionKey == sessionKey).ToList();
        if (own.Count == 1)
        {
            return own[0];
        }

        // With several surfaces and no unique session match, no surface is guessed.
        return surfaces.Count == 1 ? surfaces[0] : null;
    }

    /// <summary>
    /// The surface published under <paramref name="scope"/>, or null.
    /// </summary>
    public NavigationSurface? Find(string scope)
        => Surfaces.FirstOrDefault(surface => surface.Scope == scope);

    private void Unregister(NavigationSurface surface)
    {
        lock (_lock)
        {
            // Removal happens under the lock, but the event is raised outside it so handlers can
            // query the registry without deadlocking.
            _surfaces.Remove(surface);
        }

        // Raised even if the surface was already absent; the token guarantees once per
        // registration, not once per scope.
        Closed?.Invoke(surface.Scope);
    }

    private readonly object _lock = new();
    private readonly List<NavigationSurface> _surfaces = new();

    private sealed class Registration : IDisposable
    {
        public Registration(NavigationSurfaces owner, NavigationSurface surface)
        {
            _owner = owner;
            _surface = surface;
        }

        public void Dispose()
        {
            // Exchange makes concurrent or repeated Dispose calls unregister exactly once.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _owner.Unregister(_surface);
            }
        }

        private readonly NavigationSurfaces _owner;
        private readonly NavigationSurface _surface;
        private int _disposed;
    }
}
