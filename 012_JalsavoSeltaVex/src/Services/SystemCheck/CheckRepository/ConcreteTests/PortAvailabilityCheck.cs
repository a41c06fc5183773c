using System.Net;
using System.Net.Sockets;
using System.Text;
using Jalsavo.SeltaVex.Services.Localization;
using Jalsavo.SeltaVex.Services.SystemCheck.CheckRepository.ConcreteTests.Internal;
using Jalsavo.SeltaVex.Services.SystemCheck.CheckRepository;
using Jalsavo.SeltaVex.Services.SystemCheck.Entities;

namespace Jalsavo.SeltaVex.Services.SystemCheck.CheckRepository.ConcreteTests;

/// <summary>
/// Test-binds TCP ports (defaulting to 45681) on configurable bind targets — IPv4 / IPv6 loopback and wildcard —
/// and reports free / in-use / unsupported / error per probe. An in-use or failing bind on a critical target
/// (IPv4 loopback) fails the check (Options "ErrorIsWarning" → Warning); any other in-use probe is a Warning.
/// When a port is in use, its current listeners are listed. The probe is transient and never holds a listener.
/// </summary>
/// <remarks>
/// Options (all optional): "Port" — port(s), comma-separated (default DefaultPort); "Purpose" — labels for the
/// ports, comma-separated, in the same order; "Probe" — targets, comma-separated: ipv4-loopback, ipv4-any,
/// ipv6-loopback, ipv6-any, loopback, wildcard / any, or all; default loopback. ErrorIsWarning on critical conflict.
/// </remarks>
public class PortAvailabilityCheck : BaseSystemCheck
{
    /// <summary>A wire-listener bind target used to probe port availability.</summary>
    /// <param name="Key">Stable id matched by the "Probe" option.</param>
    /// <param name="Address">The address that would be bound.</param>
    /// <param name="Label">Display label for the probe line.</param>
    /// <param name="CriticalOnConflict">True when an in-use or error result on this target fails the check.</param>
    /// <param name="RequiresIpv6">True when the host's IPv6 availability matters.</param>
    private sealed record BindTarget(string Key, IPAddress Address, string Label, bool CriticalOnConflict,
        bool RequiresIpv6);

    /// <summary>
    /// The labels are padded with spaces to equal width so the probe lines align in the details
    /// output; only IPv4 loopback is critical.
    /// </summary>
    private static readonly BindTarget[] AllTargets =
    [
        new("ipv4-loopback", IPAddress.Loopback, "127.0.0.1", true, false),
        new("ipv4-any", IPAddress.Any, "0.0.0.0  ", false, false),
        new("ipv6-loopback", IPAddress.IPv6Loopback, "::1      ", false, true),
        new("ipv6-any", IPAddress.IPv6Any, "::       ", false, true),
    ];

    private const int DefaultPort = 45681;
    private const string DefaultProbe = "loopback";

    /// <summary>Possible outcomes when TCP-binding a probe target.</summary>
    private enum ProbeOutcome
    {
        /// <summary>Bind succeeded; the port was free.</summary>
        Free,

        /// <summary>Another process already holds the port.</summary>
        InUse,

        /// <summary>The target was not supported (e.g. IPv6 disabled).</summary>
        Unsupported,

        /// <summary>Bind failed with some other (non-EADDRINUSE) error; see reason.</summary>
        Error,
    }

    /// <summary>The structured outcome of a single TCP bind attempt.</summary>
    /// <param name="Outcome">What the bind attempt returned.</param>
    /// <param name="Reason">A short human reason string (e.g. "in use") or null when not applicable.</param>
    private readonly record struct ProbeResult(ProbeOutcome Outcome, string? Reason)
    {
        public static ProbeResult Free => new(ProbeOutcome.Free, null);
        public static ProbeResult InUse => new(ProbeOutcome.InUse, "in use");
        public static ProbeResult Unsupported => new(ProbeOutcome.Unsupported, null);
        public static ProbeResult Error(string? reason) => new(ProbeOutcome.Error, reason);
    }

    public override string Name => "TCP Port Availability";

    public override IReadOnlyList<string> Tags { get; } = ["kind:network"];

    public override Task<bool> Initialize()
    {
        return Task.FromResult(true);
    }

    public override Task<(SystemCheckStatus, string?)> Run()
    {
        var portOption = Options?.Options.GetValueOrDefault("Port");
        var ports = SelectPorts(portOption);

        var purposeOption = Options?.Options.GetValueOrDefault("Purpose");
        var purposes = SplitOption(purposeOption);

        var probeOption = Options?.Options.GetValueOrDefault("Probe");

        var targets = SelectTargets(probeOption);

        var details = new StringBuilder();
        var overallStatus = SystemCheckStatus.Passed;

        for (var i = 0; i < ports.Count; i++)
        {
            var port = ports[i];
            var label = i < purposes.Count ? purposes[i] : null;

            // IPv6 targets are reported as Unsupported without binding when the OS has no IPv6, so
            // their bind errors never reach Error or count as conflicts.
            var results = targets
                .Select(target =>
                    (Target: target,
                        Result: target.RequiresIpv6 && !Socket.OSSupportsIPv6
                            ? ProbeResult.Unsupported
                            : TryBind(target.Address, port)))
                .ToList();

            // A blank line separates each port's block; the first block has none.
            if (i > 0) details.AppendLine();
            details.AppendLine($"Port {port}{(label != null ? " — " + label : string.Empty)}");
            foreach (var (target, result) in results)
                details.AppendLine(FormatProbeLine(target.Label, result));

            SystemCheckStatus status;
            // Only a critical target (IPv4 loopback) can fail the check, and for it an Error
            // counts the same as InUse; Error on any other target leaves the status untouched.
            if (results.Any(x => x.Target.CriticalOnConflict && x.Result.Outcome is ProbeOutcome.InUse or ProbeOutcome.Error))
                status = Options?.ErrorIsWarning == true ? SystemCheckStatus.Warning : SystemCheckStatus.Failed;
            else if (results.Any(x => x.Result.Outcome == ProbeOutcome.InUse))
                status = SystemCheckStatus.Warning;
            else
                status = SystemCheckStatus.Passed;

            // Listeners are looked up once per port, even when several targets report it in use.
            if (results.Any(x => x.Result.Outcome == ProbeOutcome.InUse))
                AppendActiveListeners(details, port);

            // Folded so a Failed on any port outlasts later Passed or Warning ports.
            overallStatus = Worse(overallStatus, status);
        }

        // TrimEnd drops the trailing newline left by AppendLine.
        return Task.FromResult((overallStatus, details.ToString().TrimEnd()));
    }

    /// <summary>
    /// Splits a comma-separated option into trimmed, non-empty entries; empty array for a blank option.
    /// </summary>
    private static IReadOnlyList<string> SplitOption(string? option)
    {
        // Whitespace-only entries are dropped, so "80, ,443" gives two entries.
        return string.IsNullOrWhiteSpace(option)
            ? []
            : option.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// Resolves the "Port" option (comma-separated port list) to the ports to probe, defaulting to
    /// <see cref="DefaultPort"/> when none are given or all are invalid.
    /// </summary>
    private static IReadOnlyList<int> SelectPorts(string? portOption)
    {
        var parsed = new List<int>();
        foreach (var token in SplitOption(portOption))
            if (int.TryParse(token, out var port) && port > 0 && port <= 65535 && !parsed.Contains(port))
                parsed.Add(port);

        return parsed.Count > 0 ? parsed : [DefaultPort];
    }

    /// <summary>
    /// Selects the more severe status of two candidates (Failed wins over Warning, Warning over the current one).
    /// </summary>
    private static SystemCheckStatus Worse(SystemCheckStatus current, SystemCheckStatus candidate)
    {
        // Passed as the candidate never lowers the current status; for example, Warning then
        // Passed stays Warning.
        return current == SystemCheckStatus.Failed || candidate == SystemCheckStatus.Failed
            ? SystemCheckStatus.Failed
            : current == SystemCheckStatus.Warning || candidate == SystemCheckStatus.Warning
                ? SystemCheckStatus.Warning
                : current;
    }

    /// <summary>
    /// Resolves the "Probe" option against the static catalogue, returning the targets that match. An empty or
    /// unrecognised token falls through; if nothing matches, defaults to the loopback targets.
    /// </summary>
    private static IReadOnlyList<BindTarget> SelectTargets(string? probeOption)
    {
        // A blank option is treated as "loopback".
        var tokens = (string.IsNullOrWhiteSpace(probeOption) ? DefaultProbe : probeOption)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var selected = new List<BindTarget>();
        foreach (var token in tokens)
        foreach (var target in AllTargets)
        {
            // The loopback keyword equals DefaultProbe and selects every non-wildcard target; any
            // other unrecognised token matches only an exact Key, so a typo selects nothing.
            var matches = token.ToLowerInvariant() switch
            {
                DefaultProbe => !target.Address.Equals(IPAddress.Any) && !target.Address.Equals(IPAddress.IPv6Any),
                "wildcard" or "any" => target.Address.Equals(IPAddress.Any) || target.Address.Equals(IPAddress.IPv6Any),
                "all" => true,
                var other => other == target.Key,
            };
            // Deduplication keeps catalogue order within each token, so "all,ipv4-loopback" probes
            // each target once.
            if (matches && !selected.Contains(target))
                selected.Add(target);
        }

        // Same filter as the "loopback" token, so an all-unrecognised option falls back to IPv4
        // and IPv6 loopback.
        return selected.Count > 0 ? selected : AllTargets.Where(t => !t.Address.Equals(IPAddress.Any) && !t.Address.Equals(IPAddress.IPv6Any)).ToList();
    }

    /// <summary>
    /// Attempts to TCP-bind a port at the given address, translating socket errors into a structured probe result.
    /// </summary>
    private static ProbeResult TryBind(IPAddress address, int port)
    {
        TcpListener? listener = null;
        try
        {
            // Constructing the listener does not bind; Start performs the bind, so
            // AddressAlreadyInUse is raised there.
            listener = new TcpListener(address, port);
            listener.Start();
            return ProbeResult.Free;
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
        {
            return ProbeResult.InUse;
        }
        catch (SocketException ex) when (ex.SocketErrorCode is SocketError.OperationNotSupported
                                             or SocketError.AddressFamilyNotSupported)
        {
            return ProbeResult.Unsupported;
        }
        catch (Exception e)
        {
            // Anything other than in-use or unsupported family, such as access denied on a
            // privileged port, becomes Error with the exception message.
            return ProbeResult.Error(e.Message);
        }
        finally
        {
            // Stop runs on every path, including the Free return, so the probe never keeps the
            // port bound.
            listener?.Stop();
        }
    }

    /// <summary>
    /// Formats a single probe line with the appropriate symbol + label for the outcome.
    /// </summary>
    /// <param name="addressLabel">The (padded) display label for the address being probed.</param>
    /// <param name="result">The probe outcome.</param>
    /// <returns>One details line.</returns>
    private string FormatProbeLine(string addressLabel, ProbeResult result)
    {
        return result.Outcome switch
        {
            ProbeOutcome.Free => "☑\uFE0F " + RText.Get("Check.PortAvailabilityCheck.ProbeFree", addressLabel),
            ProbeOutcome.InUse => "❌ " + RText.Get("Check.PortAvailabilityCheck.ProbeInUse", addressLabel),
            ProbeOutcome.Unsupported => "   " + RText.Get("Check.PortAvailabilityCheck.ProbeIpv6Unsupported", addressLabel),
            ProbeOutcome.Error => "❌ " + RText.Get("Check.PortAvailabilityCheck.ProbeError", addressLabel, result.Reason ?? "error"),
            _ => "   " + RText.Get("Check.PortAvailabilityCheck.ProbeUnknown", addressLabel)
        };
    }

    /// <summary>
    /// When a probe found the port in use, enumerates the current TCP listeners on that port and appends who holds it
    /// (endpoint + pid + process name) so the user can act without re-running. Best-effort: enumeration failure appends
    /// a single explanatory line rather than failing the check.
    /// </summary>
    /// <param name="details">Details builder to append to.</param>
    /// <param name="port">The port to look up.</param>
    private static void AppendActiveListeners(StringBuilder details, int port)
    {
        try
        {
            // Listeners are read separately from the bind, so the port holder may have changed in
            // between.
            var listeners = TcpListenerLookup.ListenersOnPort(port);
            if (listeners.Count > 0)
            {
                details.AppendLine(
                    $"   {RText.Get("Check.PortAvailabilityCheck.ActiveListenersHeader", port)}");
                foreach (var l in listeners)
                {
                    // A listener without a pid gets no process part; a pid whose process name
                    // can't be read gets the "inaccessible" text.
                    var pidPart = l?.Pid is { } pid
                        ? l.ProcessName is { } name
                            ? " " + RText.Get("Check.PortAvailabilityCheck.ListenerProcess", pid, name)
                            : " " + RText.Get("Check.PortAvailabilityCheck.ListenerProcessInaccessible", pid)
                        : string.Empty;
                    details.AppendLine($"   • {l.Endpoint}{pidPart}");
                }
            }
            else
            {
                // The bind reported in use, yet the enumeration can miss the holder, such as
                // another user's socket; this line says so instead of printing an empty header.
                details.AppendLine(
                    $"   {RText.Get("Check.PortAvailabilityCheck.NoListenerVisible")}");
            }
        }
        catch (Exception ex)
        {
            // Lookup errors are written into the details instead of propagating, so the port's
            // status is already set and stays unchanged.
            details.AppendLine(
                $"   {RText.Get("Check.PortAvailabilityCheck.EnumerateFailed", ex.Message)}");
        }
    }
}
