using System.Globalization;
using System.Management;
using System.Text;
using Jalsavo.SeltaVex.Services.Localization;
using Jalsavo.SeltaVex.Services.SystemCheck.Entities;

namespace Jalsavo.SeltaVex.Services.SystemCheck.CheckRepository.ConcreteTests;

/// <summary>
/// Informational check that reports what antivirus / endpoint protection products Windows has registered with
/// the Security Center (WMI <c>root/SecurityCenter2</c>), their real-time protection state, and signature
/// (definition) freshness. This is a pure report - it never fails - the point is to surface, on screen, the
/// endpoint agent / AV a machine is running so a support ticket or a screenshot can speak to it without a trip to
/// Windows Security.
/// <para>
/// Windows-only: the Security Center WMI namespace doesn't exist elsewhere, and a box whose AV doesn't register
/// shows an empty result - both reported plainly rather than as a failure.
/// </para>
/// </summary>
public class AntivirusInfoCheck : BaseSystemCheck
{
    /// <summary>
    /// Tagged Windows-only because the Security Center WMI namespace is queried; Run still handles
    /// other platforms itself.
    /// </summary>
    public override IReadOnlyList<string> Tags { get; } = ["platform:windows"];

    public override string Name => "Antivirus / Endpoint Protection";

    public override Task<bool> Initialize()
    {
        // No setup is needed, so initialization always succeeds and never blocks the pass.
        return Task.FromResult(true);
    }

    public override Task<(SystemCheckStatus, string?)> Run()
    {
        // Checked before any WMI access, because System.Management's WMI calls are not available
        // off Windows.
        if (!OperatingSystem.IsWindows())
        {
            return Task.FromResult<(SystemCheckStatus, string?)>((SystemCheckStatus.Info,
                RText.Get("Check.AntivirusInfoCheck.WindowsOnly")));
        }

        StringBuilder sb = new();

        // Any WMI failure, such as a missing namespace or access denied, is turned into a report
        // line so the check still returns Info.
        try
        {
            using ManagementObjectSearcher searcher = new("\\\\.\\root\\SecurityCenter2",
                "SELECT displayName, productState, pathToSignedProductExe FROM AntiVirusProduct");
            // Materialized into a list so the count can be reported before iterating the products.
            List<ManagementBaseObject> products = searcher.Get().Cast<ManagementBaseObject>().ToList();

            if (products.Count == 0)
            {
                sb.AppendLine(RText.Get("Check.AntivirusInfoCheck.NoneRegistered"));
            }
            else
            {
                sb.AppendLine(RText.Get("Check.AntivirusInfoCheck.RegisteredCount", products.Count));
                foreach (ManagementBaseObject p in products)
                {
                    // displayName may be absent or non-string; a placeholder keeps the line
                    // readable.
                    string name = (p["displayName"] as string) ?? "(unnamed)";
                    object? stateRaw = p["productState"];
                    // A missing productState is decoded as 0, which reads as inactive and
                    // up-to-date, not as a failure.
                    string state = DecodeProductState(stateRaw is null ? 0 : Convert.ToUInt32(stateRaw));
                    string? path = p["pathToSignedProductExe"] as string;
                    sb.AppendLine($"   • {name} — {state}");
                    // The executable path line is skipped when it's empty or whitespace, so no
                    // blank indented rows appear.
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        sb.AppendLine($"     {path}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Only the exception message is shown to the user; the pass continues with Info.
            sb.AppendLine(RText.Get("Check.AntivirusInfoCheck.QueryFailed", ex.Message));
        }

        // Always Info: this is a pure report of what AV this machine is running, nothing to fail.
        return Task.FromResult<(SystemCheckStatus, string?)>((SystemCheckStatus.Info, sb.ToString().TrimEnd()));
    }

    /// <summary>
    /// Decodes a Security Center <c>productState</c> DWORD (hex digits): the middle pair holds the
    /// provider's service state - 10 On / 11 Snoozed / 00 Off - and the low pair the signature-database state -
    /// 00 up-to-date / 10 outdated. Returned as a localized description of both plus the raw hex value.
    /// </summary>
    private static string DecodeProductState(uint state)
    {
        // X6 pads to at least six hex digits, so both Substring calls below are always in range
        // for any uint; e.g. 397568 (0x061100) gives "061100".
        string hex = state.ToString("X6", CultureInfo.InvariantCulture); // 0x061100 → "061100"
        // Digits 3–4 are the service state, e.g. "11" in "061100"; the length guards only matter
        // for narrower formats.
        string serviceState = hex.Length >= 4 ? hex.Substring(2, 2) : "00";
        string signatureState = hex.Length >= 6 ? hex.Substring(4, 2) : "00";

        // Snoozed ("11") still counts as active; any other value, including unknown ones, is
        // reported as inactive.
        bool active = serviceState == "10" || serviceState == "11";
        // Only "00" counts as up-to-date; every other pair reads as outdated.
        bool upToDate = signatureState == "00";

        string rt = RText.Get(active ? "Check.AntivirusInfoCheck.RtActive" : "Check.AntivirusInfoCheck.RtInactive");
        string defs = RText.Get(upToDate ? "Check.AntivirusInfoCheck.DefUpToDate" : "Check.AntivirusInfoCheck.DefOutdated");
        return RText.Get("Check.AntivirusInfoCheck.State", rt, defs, hex.ToUpperInvariant());
    }
}
