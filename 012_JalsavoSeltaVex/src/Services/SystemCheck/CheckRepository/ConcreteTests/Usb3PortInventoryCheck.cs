using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Text;
using System.Threading.Tasks;

using Jalsavo.SeltaVex.Services.Localization;
using Jalsavo.SeltaVex.Services.SystemCheck.Entities;

namespace Jalsavo.SeltaVex.Services.SystemCheck.CheckRepository.ConcreteTests;

/// <summary>
/// Reads every root hub's USB3 and USB2 port counts and reports them together with
/// the totals over all hubs.
///
/// Use when: you need to know how many USB3 ports the host has. It cannot reveal whether
/// a USB3 port is actually wired to a USB3 host controller.
/// Options: ErrorIsWarning (optional).
/// </summary>
[SupportedOSPlatform(UsbProbeCommon.WindowsPlatform)]
public class Usb3PortInventoryCheck : BaseSystemCheck
{
    public override IReadOnlyList<string> Tags { get; } = [SystemCheckTags.Windows, SystemCheckTags.Hardware];

    public override string Name => "USB 3.0 Port Inventory";

    public override Task<bool> Initialize() => Task.FromResult(true);

    public override Task<(SystemCheckStatus, string?)> Run()
    {
        if (!global::System.OperatingSystem.IsWindows())
            return Task.FromResult((Options?.ErrorIsWarning == true ? SystemCheckStatus.Warning : SystemCheckStatus.Failed, RText.Get("Check.Usb3PortInventoryCheck.NotSupported")));

        StringBuilder perHub = new StringBuilder();
        int totalUsb3 = 0;
        int totalUsb2 = 0;
        int hubCount = 0;
        try
        {
            // The third tuple element is ignored; only the USB3 and USB2 counts feed the totals
            // and per-hub lines.
            foreach ((int usb3, int usb2, int _) in UsbLinkSpeedProbe.RootHubPortCapabilities())
            {
                hubCount++;
                totalUsb3 += usb3;
                totalUsb2 += usb2;
                // Hubs reporting zero of a kind add no line, so the per-hub list can be shorter
                // than hubCount.
                if (usb3 > 0)
                    perHub.AppendLine(RText.Get("Check.Usb3PortInventoryCheck.HubUsb3", usb3));
                if (usb2 > 0)
                    perHub.AppendLine(RText.Get("Check.Usb3PortInventoryCheck.HubUsb2", usb2));
            }
        }
        catch (global::System.Exception ex)
        {
            return Task.FromResult((Options?.ErrorIsWarning == true ? SystemCheckStatus.Warning : SystemCheckStatus.Failed, RText.Get("Check.Usb3PortInventoryCheck.EnumerationFailed", "❌", ex.Message)));
        }

        StringBuilder detail = new StringBuilder();
        detail.Append(totalUsb3 > 0 ? Constants.PassedSymbol : "❌").Append(' ');
        detail.AppendLine(RText.Get("Check.Usb3PortInventoryCheck.Summary", totalUsb3, totalUsb2, hubCount));
        detail.Append(perHub);

        // Passing needs at least one USB3 port across all hubs; USB2 ports alone give Failed or
        // Warning, and so do zero hubs.
        if (totalUsb3 == 0)
        {
            detail.AppendLine(RText.Get("Check.Usb3PortInventoryCheck.NoUsb3", "❌"));
            return Task.FromResult((Options?.ErrorIsWarning == true ? SystemCheckStatus.Warning : SystemCheckStatus.Failed, detail.ToString().TrimEnd()));
        }

        return Task.FromResult((SystemCheckStatus.Passed, detail.ToString().TrimEnd()));
    }
}
