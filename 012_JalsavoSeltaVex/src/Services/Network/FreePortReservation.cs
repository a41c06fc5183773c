namespace Jalsavo.SeltaVex.Services.Network
{
    /// <summary>
    /// The port chosen for one preferred port.
    /// </summary>
    /// <param name="PreferredPort">The port that was asked for.</param>
    /// <param name="Port">The port to use: the preferred one, or a system-assigned one when it was taken.</param>
    /// <param name="PreferredPortConflict">Why the preferred port could not be used, if it could not.</param>
    public record FreePortSelection(int PreferredPort, int Port, string? PreferredPortConflict)
    {
        /// <summary>
        /// True when the preferred port is used.
        /// </summary>
        public bool IsPreferredPort => Port == PreferredPort;
    }

    /// <summary>
    /// The outcome of <see cref="IFreePortService.ReserveLoopbackPorts"/>: one selection per preferred port, in order.
    /// </summary>
    public class FreePortReservation
    {
        public IReadOnlyList<FreePortSelection> Ports { get; init; } = [];

        public bool Success { get; init; }

        /// <summary>
        /// Why no ports could be reserved, when <see cref="Success"/> is false.
        /// </summary>
        public string? FailureDetails { get; init; }
    }
}
