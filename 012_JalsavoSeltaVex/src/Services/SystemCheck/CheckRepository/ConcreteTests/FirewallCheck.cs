/*
 * Reports whether the local Windows Firewall has all three profiles switched on and whether any
 * enabled inbound rule that is not Allow covers the ports to check. Run reads the Port and
 * KnownApps options and creates the firewall policy COM object by ProgID. It reads the three
 * profile flags, then for each port calls CollectMatchingRules, which walks every rule and keeps
 * inbound rules whose protocol and local ports fit, using PortMatches. Status is chosen
 * worst-first: blocking ports give Failed (or Warning under ErrorIsWarning), then any profile off
 * gives Warning, otherwise Passed, and the COM object is released in finally.
 */
using Jalsavo.SeltaVex.Services.Localization;
using Jalsavo.SeltaVex.Services.SystemCheck.Entities;
namespace Jalsavo.SeltaVex.Services.SystemCheck.CheckRepository.ConcreteTests;

/// <summary>
/// Checks local Windows Firewall profiles and inbound application rules matching a TCP port.
/// </summary>
public class FirewallCheck : BaseSystemCheck, IProvidesFailActions
{
    /// <summary>
    /// SelectPorts falls back to this when the Port option yields no valid port.
    /// </summary>
    private const int DefaultPort = 45681;
    /// <summary>
    /// Profile values used as the index into the policy's FirewallEnabled property, read once per
    /// profile.
    /// </summary>
    private const int NetFwProfileTypeDomain = 1;
    private const int NetFwProfileTypePrivate = 2;
    private const int NetFwProfileTypePublic = 4;
    /// <summary>
    /// Compared against each rule's Protocol, Direction and Action in CollectMatchingRules.
    /// </summary>
    private const int NetFwIpProtocolTcp = 6;
    private const int NetFwRuleDirectionInbound = 1;
    private const int NetFwActionAllow = 1;

    /// <summary>
    /// Plain copy of the rule properties read in CollectMatchingRules; Run and MatchedKnownApp work
    /// only with these copies, and Action is true only for the Allow value.
    /// </summary>
    private readonly record struct RuleSummary(string Name, bool Action, bool Enabled, string ApplicationName)
    {
        /// <summary>Rule name from the firewall policy.</summary>
        public string Name { get; init; } = Name;
        /// <summary>True when the rule action is Allow.</summary>
        public bool Action { get; init; } = Action;
        /// <summary>True when the rule is enabled.</summary>
        public bool Enabled { get; init; } = Enabled;
        /// <summary>Application executable path, when the rule is application-bound.</summary>
        public string ApplicationName { get; init; } = ApplicationName;
    }

    /// <inheritdoc/>
    public override string Name => "Windows Firewall";
    /// <summary>Tags that classify this check.</summary>
    public override IReadOnlyList<string> Tags { get; } = ["platform:windows", "kind:network"];

    /// <summary>
    /// Initializes the check; nothing needs to be prepared.
    /// </summary>
    /// <returns>A task that completes when initialization is done.</returns>
    public override Task<bool> Initialize() => Task.FromResult(true);

    /// <summary>
    /// Returns UI actions for opening Windows Defender Firewall and Firewall Control Panel elevated.
    /// </summary>
    public IReadOnlyList<CheckFailAction> GetFailActions()
    {
        // Actions are offered only on Windows; elsewhere the caller gets an empty list.
        if (!OperatingSystem.IsWindows())
            return Array.Empty<CheckFailAction>();
        return [CheckActions.OpenWindowsFirewall(), CheckActions.OpenWindowsFirewallAsAdmin()];
    }

    /// <summary>
    /// Queries local firewall profiles and inbound rules for the configured port(s).
    /// </summary>
    /// <returns>Verdict and display text including matching rules.</returns>
    public override Task<(SystemCheckStatus, string?)> Run()
    {
        // Returns before any option parsing or COM work, so non-Windows hosts report Failed.
        if (!OperatingSystem.IsWindows())
            return Task.FromResult<(SystemCheckStatus Status, string Message)>((SystemCheckStatus.Failed, RText.Get("Check.FirewallCheck.WindowsOnly")));

        // Several comma-separated ports may be given; for example "80, 443,80,x" becomes [80,
        // 443].
        var ports = SelectPorts(Options?.Options.GetValueOrDefault("Port"));
        // Entries are trimmed and empty ones dropped; a missing option gives an empty array, so
        // MatchedKnownApp returns null for every rule.
        var knownApps = (Options?.Options.GetValueOrDefault("KnownApps") ?? string.Empty)
            .Split([','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var text = new System.Text.StringBuilder();
        // Declared outside the try so the finally block can release it.
        object? firewall = null;

        try
        {
            // Null when the ProgID is not registered on this machine.
            var policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            if (policyType is null)
                return Task.FromResult<(SystemCheckStatus Status, string Message)>((SystemCheckStatus.Failed, $"❌ {RText.Get("Check.FirewallCheck.ComNotRegistered", "HNetCfg.FwPolicy2")}"));

            firewall = Activator.CreateInstance(policyType);
            if (firewall is null)
                return Task.FromResult<(SystemCheckStatus Status, string Message)>((SystemCheckStatus.Failed, $"❌ {RText.Get("Check.FirewallCheck.ComInstantiateFailed", "HNetCfg.FwPolicy2")}"));

            // Late-bound access; a cast that does not fit throws and is turned into a Failed
            // result by the catch below.
            dynamic fw = firewall;
            var domain = (bool)fw.FirewallEnabled[NetFwProfileTypeDomain];
            var privateProfile = (bool)fw.FirewallEnabled[NetFwProfileTypePrivate];
            var publicProfile = (bool)fw.FirewallEnabled[NetFwProfileTypePublic];

            // Only affects status when no port is blocked.
            var profilesAllOn = domain && privateProfile && publicProfile;
            var activeText = RText.Get("Check.FirewallCheck.ProfileActive");
            var offText = RText.Get("Check.FirewallCheck.ProfileOff");

            text.AppendLine(RText.Get("Check.FirewallCheck.ProfilesHeader"));
            // A profile that is off gets a warning symbol, not a failure mark.
            text.AppendLine($"   {(domain ? PassedSymbol : "⚠\uFE0F")} {RText.Get("Check.FirewallCheck.ProfileDomain", domain ? activeText : offText)}");
            text.AppendLine($"   {(privateProfile ? PassedSymbol : "⚠\uFE0F")} {RText.Get("Check.FirewallCheck.ProfilePrivate", privateProfile ? activeText : offText)}");
            text.AppendLine($"   {(publicProfile ? PassedSymbol : "⚠\uFE0F")} {RText.Get("Check.FirewallCheck.ProfilePublic", publicProfile ? activeText : offText)}");

            var blockingPorts = new List<int>();
            var knownAppBlockedPorts = new List<string>();

            foreach (var port in ports)
            {
                // The full rule list is enumerated again for each port.
                var rules = CollectMatchingRules(firewall, port);
                text.AppendLine();
                text.AppendLine(RText.Get("Check.FirewallCheck.PortLine", port));

                // A port with no matching rule changes only the text, not the status.
                if (rules.Count == 0)
                {
                    text.AppendLine(RText.Get("Check.FirewallCheck.NoMatchingRules", port));
                    text.AppendLine($"   {RText.Get("Check.FirewallCheck.NoMatchingRulesHint")}");
                    continue;
                }

                text.AppendLine(RText.Get("Check.FirewallCheck.MatchingRulesHeader", port));
                foreach (var rule in rules)
                {
                    var verdict = rule.Action
                        ? RText.Get("Check.FirewallCheck.VerdictAllow")
                        : RText.Get("Check.FirewallCheck.VerdictBlock");
                    var state = rule.Enabled ? RText.Get("Check.FirewallCheck.StateEnabled") : RText.Get("Check.FirewallCheck.StateDisabled");
                    // Allow rules show the passed symbol, enabled block rules a cross, disabled
                    // block rules a bullet.
                    var symbol = rule.Action ? PassedSymbol : rule.Enabled ? "❌" : "•";
                    text.AppendLine($"   {symbol} {RText.Get("Check.FirewallCheck.RuleLine", verdict, rule.Name, state)}");
                }

                // Disabled rules are listed but never block; for example, port 443 with one
                // enabled Allow rule and one enabled non-Allow rule lands in blockingPorts.
                var blocking = rules.Where(r => r.Enabled && !r.Action).ToList();
                if (blocking.Count > 0)
                {
                    blockingPorts.Add(port);
                    // Each blocking rule contributes at most one name, the first known app it
                    // matches.
                    var ruleNames = blocking
                        .Select(r => MatchedKnownApp(r, knownApps))
                        .Where(name => name is not null)
                        .Select(name => name!);
                    knownAppBlockedPorts.AddRange(ruleNames);
                }
            }

            // An app blocked on several ports is named once, compared case-insensitively.
            knownAppBlockedPorts = knownAppBlockedPorts.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            SystemCheckStatus status;
            // Blocking outranks profile state: with a blocked port and a profile off, the result
            // still follows ErrorIsWarning, not the profile Warning branch.
            if (blockingPorts.Count > 0)
            {
                status = Options?.ErrorIsWarning is true
                    ? SystemCheckStatus.Warning
                    : SystemCheckStatus.Failed;

                var portsText = string.Join(", ", blockingPorts);
                var warning = $"❌ {RText.Get("Check.FirewallCheck.BlockingRuleWarning", portsText)}\n";

                if (knownAppBlockedPorts.Count > 0)
                {
                    var appsText = string.Join(", ", knownAppBlockedPorts);
                    warning += $"{RText.Get("Check.FirewallCheck.KnownAppBlockedHint", appsText)}\n";
                }

                // The summary is prepended so it appears above the profile and port details.
                text.Insert(0, warning);
            }
            else if (!profilesAllOn)
            {
                status = SystemCheckStatus.Warning;
            }
            else
            {
                status = SystemCheckStatus.Passed;
            }

            // TrimEnd drops the newline left by the last AppendLine.
            return Task.FromResult<(SystemCheckStatus Status, string Message)>((status, text.ToString().TrimEnd()));
        }
        catch (Exception ex)
        {
            // Any exception, such as a failed cast while reading profile flags, discards the
            // partial text and reports Failed with the exception message.
            return Task.FromResult<(SystemCheckStatus Status, string Message)>((SystemCheckStatus.Failed, $"❌ {RText.Get("Check.FirewallCheck.CheckFailed", ex.Message)}"));
        }
        finally
        {
            // The IsComObject check keeps FinalReleaseComObject from being called on a non-COM
            // object.
            if (firewall is not null && System.Runtime.InteropServices.Marshal.IsComObject(firewall))
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(firewall);
        }
    }

    private static List<RuleSummary> CollectMatchingRules(object firewall, int port)
    {
        // Invariant culture keeps the string as plain digits, matching how PortMatches compares
        // segments.
        var portStr = port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var matches = new List<RuleSummary>();
        dynamic dynFirewall = firewall;

        try
        {
            dynamic rules = dynFirewall.Rules;
            foreach (dynamic rule in rules)
            {
                // A per-rule try, so one unreadable rule is skipped without losing the rules
                // around it.
                try
                {
                    if ((int)rule.Direction != NetFwRuleDirectionInbound)
                        continue;

                    var protocol = (int)rule.Protocol;
                    // Rules whose protocol is neither TCP nor 256 are skipped.
                    if (protocol != NetFwIpProtocolTcp && protocol != 256)
                        continue;

                    // A null LocalPorts becomes empty, which PortMatches treats as matching every
                    // port.
                    var localPorts = (string)rule.LocalPorts ?? string.Empty;
                    if (!PortMatches(localPorts, portStr))
                        continue;

                    var name = (string)rule.Name ?? RText.Get("Check.FirewallCheck.UnnamedRule");
                    var enabled = (bool)rule.Enabled;
                    // Any action value other than Allow is stored as false and counts as blocking
                    // when the rule is enabled.
                    var action = (int)rule.Action == NetFwActionAllow;
                    var applicationName = (string)rule.ApplicationName ?? string.Empty;

                    matches.Add(new RuleSummary(name, action, enabled, applicationName));
                }
                catch
                {
                    // Skip rules whose properties cannot be read.
                }
            }
        }
        catch
        {
            // Rules collection unavailable.
        }

        // If the Rules collection cannot be read or enumerated, whatever was collected so far,
        // possibly nothing, is returned, and Run reports no matching rules instead of failing.
        return matches;
    }

    /// <summary>
    /// Matches either on the executable file name exactly or on the rule name containing the app
    /// text, both case-insensitive; for example, ApplicationName "C:\Tools\app.exe" matches a known
    /// app "app.exe".
    /// </summary>
    private static string? MatchedKnownApp(RuleSummary rule, IReadOnlyList<string> knownApps)
    {
        if (knownApps.Count == 0)
            return null;

        // Rules without an application give an empty file name, so they can match only through the
        // rule name.
        var fileName = string.IsNullOrEmpty(rule.ApplicationName)
            ? string.Empty
            : System.IO.Path.GetFileName(rule.ApplicationName);

        foreach (var app in knownApps)
        {
            if (string.Equals(fileName, app, StringComparison.OrdinalIgnoreCase)
                || rule.Name.Contains(app, StringComparison.OrdinalIgnoreCase))
            {
                return app;
            }
        }

        return null;
    }

    /// <summary>
    /// Unparsable, out-of-range or duplicate entries are dropped; "0,70000" leaves nothing and so
    /// yields [DefaultPort].
    /// </summary>
    private static IReadOnlyList<int> SelectPorts(string? portOption)
    {
        var ports = new List<int>();
        if (!string.IsNullOrWhiteSpace(portOption))
        {
            foreach (var part in portOption.Split([','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (int.TryParse(part, out var p) && p is > 0 and <= 65535 && !ports.Contains(p))
                    ports.Add(p);
            }
        }

        return ports.Count > 0 ? ports : [DefaultPort];
    }

    private static bool PortMatches(string localPorts, string port)
    {
        // An empty list or "*" means the rule applies to every port.
        if (string.IsNullOrWhiteSpace(localPorts) || localPorts == "*")
            return true;

        // Each segment is either an exact port or an inclusive "low-high" range; "1000-2000"
        // matches port 1500, while a keyword segment neither equals nor parses and so never
        // matches.
        foreach (var segment in localPorts.Split(','))
        {
            var range = segment.Trim();
            if (string.IsNullOrEmpty(range))
                continue;
            if (range == port)
                return true;
            // dash > 0 rejects a segment that starts with a dash, which would leave an empty low
            // bound.
            var dash = range.IndexOf('-', StringComparison.Ordinal);
            if (dash > 0
                && int.TryParse(range[..dash], out var low)
                && int.TryParse(range[(dash + 1)..], out var high)
                && int.TryParse(port, out var value)
                && value >= low && value <= high)
            {
                return true;
            }
        }

        return false;
    }
}
