namespace Jalsavo.ElementsHub.Runtime;

/// <summary>
/// The launch-provenance contract (ADR-0001 A2): command-line keys the Runtime reads and
/// the values it records in the runtime descriptor. Provenance is <b>recorded</b>, never
/// used to authorize anything.
/// </summary>
public static class HubStartedBy
{
    /// <summary>
    /// The bare restart request: run the singleton flow (one graceful stop of the incumbent,
    /// then start) without new producer provenance.
    /// </summary>
    public const string RestartHubSwitch = "--restart-hub";

    /// <summary>Command-line key whose value is the producer's STARTED-BY token.</summary>
    public const string CommandLineKey = "started-by";

    /// <summary>Command-line key whose value is the producer's requester identity (see <see cref="RequestedByMaxLength"/>).</summary>
    public const string RequestedByKey = "requested-by";

    /// <summary>The STARTED-BY token of the control panel.</summary>
    public const string ControlPanel = "control-panel";

    /// <summary>
    /// The recorded producer value for a launch not attributed to the control panel.
    /// Provenance is recorded, never used to authorize anything.
    /// </summary>
    public const string External = "external";

    /// <summary>Maximum normalized requester length, in characters.</summary>
    public const int RequestedByMaxLength = 40;

    /// <summary>
    /// Normalizes a requester value to its one canonical representation: control characters
    /// removed, surrounding whitespace trimmed, then capped at <see cref="RequestedByMaxLength"/>
    /// (trailing whitespace exposed by the cut is trimmed as well). Null or
    /// empty-after-normalization results mean "no requester". Recorded audit only, never read
    /// for authorization.
    ///
    /// IDEMPOTENT by construction -- every step is a no-op on a fixed point: the character
    /// filter removes no new characters, Trim is a no-op on trimmed input, and the cap never
    /// applies to a value already within it.
    /// </summary>
    public static string? NormalizeRequestedBy(string? value)
    {
        // Control characters are dropped before trimming, so whitespace they were hiding at either
        // end is trimmed too; a null value becomes empty and ends up as null below.
        var printable = new string((value ?? string.Empty).Where(c => !char.IsControl(c)).ToArray()).Trim();

        // Empty or all-whitespace input yields null rather than an empty string, so "no requester"
        // has a single representation.
        if (printable.Length == 0) return null;
        // Cutting at 40 characters can expose trailing whitespace, so it is trimmed again; for
        // example, 45 characters with a space at position 40 become 39. The result is never longer
        // than 40.
        return printable.Length > RequestedByMaxLength
            ? printable[..RequestedByMaxLength].TrimEnd()
            : printable;
    }
}
