namespace Zalralix.Services.Provenance;
/// <summary>
/// The async-local provenance context for the running operation.
/// Operations that never enter a capture region fall back to <see cref="ProvenanceKind.Author"/>.
/// The value flows through awaits.
/// </summary>
public static class ProvenanceScope
{
    private static readonly AsyncLocal<ProvenanceKind?> Kind = new();

    /// <summary>The kind for the running operation; authoring when no bracket is open.</summary>
    public static ProvenanceKind Current => Kind.Value ?? ProvenanceKind.Author;

    /// <summary>
    /// Opens a capture region in which authored writes are decorated as <see cref="ProvenanceKind.Capture"/>.
    /// Dispose restores the enclosing kind (or none), so an import inside a long-lived task or circuit
    /// never leaks its scope into whatever the carrier does next.
    /// </summary>
    public static IDisposable Capture()
    {
        // The previous value is kept so nested Capture calls restore the outer kind, not none.
        var previous = Kind.Value;
        Kind.Value = ProvenanceKind.Capture;
        return new Restore(previous);
    }

    private sealed class Restore : IDisposable
    {
        public Restore(ProvenanceKind? previous) => _previous = previous;

        /// <summary>
        /// Setting the value inside Dispose only affects the current async flow; callers' flows
        /// keep their own kind.
        /// </summary>
        public void Dispose() => Kind.Value = _previous;

        private readonly ProvenanceKind? _previous;
    }
}
