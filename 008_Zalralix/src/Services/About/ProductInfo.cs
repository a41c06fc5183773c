/*
 * Immutable snapshot of version, build, runtime and bundled-component details.
 */
namespace Zalralix.Services.About;

public sealed record ProductInfo(
    string Version,
    string Category,
    DateTimeOffset? BuildTime,
    string Commit,
    string BuildNumber,
    string Runtime,
    string OperatingSystem,
    string Architecture,
    IReadOnlyList<BundledComponent> Components);
