using System;

namespace Zalralix.Services.About;

/// <summary>
/// A bundled third-party dependency: a NuGet package, a native library, or a browser-side
/// library.
/// </summary>
/// <param name="Name">The package or library's name.</param>
/// <param name="Version">Its version, when one is known.</param>
/// <param name="BuildTime">When it was built, when known.</param>
/// <param name="Category">NuGet package, native library, or browser library.</param>
/// <param name="IsBundled">Whether the component ships with the application.</param>
public sealed record BundledComponent(
    string Name,
    string? Version,
    DateTimeOffset? BuildTime,
    string Category,
    bool IsBundled);
