using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.Versioning;
using System.Text;
using System.Threading.Tasks;

using Jalsavo.SeltaVex.Services.Localization;
using Jalsavo.SeltaVex.Services.SystemCheck.Entities;

namespace Jalsavo.SeltaVex.Services.SystemCheck.CheckRepository.ConcreteTests;

/// <summary>
/// Enumerates USB devices currently attached to the system via Windows WMI
/// (Win32_PnPEntity), and reports their enumeration status.
///
/// Use when: inventorying which USB devices are connected and verifying that
/// every USB device enumerated properly. A device that failed enumeration
/// (cable power shortfall, port-speed mismatch, counterfeit/non-USB-IF device)
/// shows up here as a non-OK status (e.g. Error/Degraded/Unknown) even if the
/// host port itself supports USB3.
///
/// Options: ErrorIsWarning (optional).
/// </summary>
[SupportedOSPlatform(UsbProbeCommon.WindowsPlatform)]
public class UsbPnpInventoryCheck : BaseSystemCheck
{
    public override IReadOnlyList<string> Tags { get; } = [SystemCheckTags.Windows, SystemCheckTags.Hardware];

    public override string Name => "USB Device Inventory";

    public override Task<bool> Initialize() => Task.FromResult(true);

    public override Task<(SystemCheckStatus, string?)> Run()
    {
        if (!global::System.OperatingSystem.IsWindows())
            return Task.FromResult((Options?.ErrorIsWarning == true ? SystemCheckStatus.Warning : SystemCheckStatus.Failed, RText.Get("Check.UsbPnpInventoryCheck.WindowsOnly")));

        StringBuilder detail = new StringBuilder();
        int badCount = 0;

        try
        {
            // Win32_PnPEntity covers every device in the PnP tree like HID, sound etc,
            // so restrict to the USB device classes via the PNPClass filter Windows
            // reports for real device nodes. This is what gives us per-device
            // enumeration status and friendly names.
            using ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                "SELECT Name, Status, PNPDeviceID FROM Win32_PnPEntity WHERE PNPClass='USB' OR PNPClass='USBDevice'");

            List<ManagementBaseObject> devices = searcher.Get().Cast<ManagementBaseObject>().ToList();

            // An empty result is reported as a failure even though the query itself succeeded.
            if (devices.Count == 0)
            {
                detail.AppendLine($"❌ {RText.Get("Check.UsbPnpInventoryCheck.NoDevices")}");
                return Task.FromResult((Options?.ErrorIsWarning == true ? SystemCheckStatus.Warning : SystemCheckStatus.Failed, detail.ToString().TrimEnd()));
            }
#pragma warning disable CA1416
            // "OK" is the only status that means enumerated successfully.
            badCount = devices.Count(d => d["Status"] as string is not null
                                          && !(d["Status"] as string)!.Equals("OK", global::System.StringComparison.OrdinalIgnoreCase));

            // The summary is written before the per-device rows so it stays the first line of the
            // detail.
            detail.AppendLine($"{(badCount == 0 ? Constants.PassedSymbol : "⚠️")} {RText.Get("Check.UsbPnpInventoryCheck.Summary", devices.Count, badCount)}");

            foreach (ManagementBaseObject device in devices)
            {
                string name = (device["Name"] as string) ?? RText.Get("Check.UsbPnpInventoryCheck.UnnamedDevice");
                string deviceStatus = (device["Status"] as string) ?? "?";
                // The marker uses the same case-insensitive "OK" test as the bad count above.
                string marker = deviceStatus.Equals("OK", global::System.StringComparison.OrdinalIgnoreCase) ? "•" : "⚠";
                detail.AppendLine($"   {marker} {name} [{deviceStatus}]");
            }
#pragma warning restore CA1416
        }
        catch (global::System.Exception ex)
        {
            // WMI can be blocked by group policy / service issues;
            // cannot evaluate device status.
            detail.AppendLine($"❌ {RText.Get("Check.UsbPnpInventoryCheck.WmiQueryFailed", ex.Message)}");
            return Task.FromResult((Options?.ErrorIsWarning == true ? SystemCheckStatus.Warning : SystemCheckStatus.Failed, detail.ToString().TrimEnd()));
        }

        // Ideally all devices enumerate cleanly; any non-OK status (error/degraded/unknown)
        // means a device failed enumeration, so report it.
        SystemCheckStatus status = badCount == 0 ? SystemCheckStatus.Passed : SystemCheckStatus.Warning;
        return Task.FromResult((status, detail.ToString().TrimEnd()));
    }
}
