namespace CorUI;

/// <summary>
/// A component that <see cref="WindowHost"/> renders above every window's content, for example a
/// lock shown while the application updates. Registered as a singleton per overlay.
/// </summary>
public sealed record WindowOverlay(Type ComponentType);
