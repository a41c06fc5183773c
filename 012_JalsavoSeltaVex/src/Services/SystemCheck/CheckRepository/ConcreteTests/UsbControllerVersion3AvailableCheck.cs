using System.Management;
using System.Runtime.Versioning;
using System.Text;
using System.Threading.Tasks;

using Jalsavo.SeltaVex.Services.Localization;
using Jalsavo.SeltaVex.Services.SystemCheck.Entities;

namespace Jalsavo.SeltaVex.Services.SystemCheck.CheckRepository.ConcreteTests;

/// <summary>
/// Detects USB host controllers on the system: xHCI (aka USB3 controller) or EHCI/OHCI (USB2 controllers).
///
/// Use when: you want to know which USB controllers are available,
/// to determine whether USB3 or USB2 is available.
///
/// Options: ErrorIsWarning (optional).
/// </summary>
[SupportedOSPlatform(UsbProbeCommon.WindowsPlatform)]
public class UsbControllerVersion3AvailableCheck : BaseSystemCheck
{
    public override string Name => "USB 3.0 Controller";

    public override Task<bool> Initialize() => Task.FromResult(true);

    public override Task<(SystemCheckStatus, string?)> Run()
    {
        if (!global::System.OperatingSystem.IsWindows())
            return Task.FromResult((Options?.ErrorIsWarning == true ? SystemCheckStatus.Warning : SystemCheckStatus.Failed, RText.Get("Check.UsbControllerVersion3AvailableCheck.WindowsOnly")));

        StringBuilder detail = new StringBuilder();
        bool isVersion3Available = false;

        try
        {
            ManagementObjectSearcher searcher =
                new ManagementObjectSearcher("SELECT * FROM Win32_USBController");

            foreach (ManagementObject usbController in searcher.Get())
            {
                // A controller with a missing or empty description is skipped and gets no row.
                string description = usbController["Description"] as string;
                if (string.IsNullOrEmpty(description))
                    continue;

                // "xHCI" is the actual USB3 host controller (eXtensible Host Controller Interface);
                // "USB 3.0" / "eXtensible Host Controller" cover generic chipset driver descriptions.
                isVersion3Available =
                    isVersion3Available
                    || description.Contains("xHCI", global::System.StringComparison.OrdinalIgnoreCase)
                    || description.Contains("USB 3.0", global::System.StringComparison.OrdinalIgnoreCase)
                    || description.Contains("eXtensible Host Controller", global::System.StringComparison.OrdinalIgnoreCase);

                string Usb3NotAvailable = isVersion3Available ? RText.Get("Check.UsbControllerVersion3AvailableCheck.Available") : RText.Get("Check.UsbControllerVersion3AvailableCheck.NotAvailable");

                detail.AppendLine(RText.Get("Check.UsbControllerVersion3AvailableCheck.ControllerRow",
                    isVersion3Available ? Constants.PassedSymbol : "❌",
                    description,
                    Usb3NotAvailable));
            }
        }
        catch (global::System.Exception ex)
        {
            // WMI can be blocked by group policy / service issues.
            // In that case we can't inventory controllers, so report failure.
            detail.AppendLine($"❌ {RText.Get("Check.UsbControllerVersion3AvailableCheck.WmiError", ex.Message)}");
        }

        // With no controllers returned, or all skipped, the flag stays false and the check fails.
        SystemCheckStatus status = isVersion3Available
            ? SystemCheckStatus.Passed
            : (Options?.ErrorIsWarning == true ? SystemCheckStatus.Warning : SystemCheckStatus.Failed);

        return Task.FromResult((status, detail.ToString().Trim()));
    }
}
