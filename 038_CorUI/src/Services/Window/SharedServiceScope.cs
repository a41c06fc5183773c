using Microsoft.Extensions.DependencyInjection;

namespace CorUI.Services.Window;

/// <summary>
/// A service scope that resolves shared services from the parent scope and non-shared services from a per-window container.
/// </summary>
public sealed class SharedServiceScope : IServiceScope, IServiceScopeFactory, IServiceProvider
{
    /// <summary>
    /// Source for every type in _sharedTypes. This scope never disposes it.
    /// </summary>
    private readonly IServiceProvider _parentScope;
    private readonly IServiceScopeFactory _rootScopeFactory;
    private readonly HashSet<Type> _sharedTypes;
    private readonly IServiceScope? _windowScope;

    private SharedServiceScope(
        IServiceProvider parentScope,
        HashSet<Type> sharedTypes,
        IServiceScopeFactory rootScopeFactory,
        IServiceScope windowScope)
    {
        _parentScope = parentScope;
        _sharedTypes = sharedTypes;
        _rootScopeFactory = rootScopeFactory;
        _windowScope = windowScope;
    }

    /// <summary>
    /// Creates a window scope whose <paramref name="sharedTypes"/> come from <paramref name="parentScope"/>.
    /// </summary>
    public static SharedServiceScope Create(IServiceProvider parentScope, IEnumerable<Type> sharedTypes, IServiceScopeFactory rootScopeFactory) =>
        new(parentScope, [.. sharedTypes], rootScopeFactory, rootScopeFactory.CreateScope());

    /// <summary>
    /// Returns this scope's service provider (itself).
    /// </summary>
    public IServiceProvider ServiceProvider => this;

    #region IServiceProvider Implementation

    /// <summary>
    /// Gets a service of the specified type, resolving shared services from the parent scope.
    /// </summary>
    public object? GetService(Type serviceType)
    {
        // Returns itself, so scopes created from inside a window are SharedServiceScopes with the
        // same sharing rules.
        if (serviceType == typeof(IServiceScopeFactory))
        {
            return this;
        }

        // Shared types resolve to the parent's instance, so every window sees the same object.
        if (_sharedTypes.Contains(serviceType))
        {
            return _parentScope.GetService(serviceType);
        }

        // Falls back to the parent only when no window scope exists.
        return (_windowScope?.ServiceProvider ?? _parentScope).GetService(serviceType);
    }

    #endregion

    #region IServiceScopeFactory Implementation

    /// <summary>
    /// Creates a new nested scope sharing the same parent scope and shared-type configuration.
    /// </summary>
    public IServiceScope CreateScope()
    {
        // Each nested scope gets a fresh root scope and does not inherit this window's scoped
        // instances.
        var innerWindowScope = _rootScopeFactory.CreateScope();

        return new SharedServiceScope(
            _parentScope,
            _sharedTypes,
            _rootScopeFactory,
            innerWindowScope);
    }

    #endregion

    /// <summary>
    /// Disposes the underlying window-specific service scope.
    /// </summary>
    /// <remarks>
    /// Only disposes the window-specific scope, not the parent shared scope.
    /// </remarks>
    public void Dispose()
    {
        // Disposing the parent is left to whoever owns it.
        _windowScope?.Dispose();
    }
}
