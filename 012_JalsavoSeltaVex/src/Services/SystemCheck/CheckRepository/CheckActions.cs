using System.Diagnostics;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.SeltaVex.Services.Localization;
using Jalsavo.SeltaVex.Services.SystemCheck.CheckRepository.ConcreteTests;

namespace Jalsavo.SeltaVex.Services.SystemCheck.CheckRepository;

/// <summary>
/// Ready-made <see cref="CheckFailAction"/> factories for the remediations the built-in checks suggest most
/// often (download the installer, open the Windows Defender Firewall to allow a port, etc.). Rent the delegate
/// from here instead of hand-rolling a <c>Process.Start</c> lambda per check: a check that fails simply returns
/// one of these, e.g. <c>new CheckFailResult(L.Get("…"), CheckActions.Download(downloadUrl))</c>.
/// <para>
/// These are plain &amp; static on purpose: a <see cref="CheckFailAction"/> is just a caption + icon + action,
/// so a new one is one tiny <c>static CheckFailAction</c> here (or, for a per-product link, simply
/// <see cref="OpenUrl"/> with that product's URL literal) - no new subclass, no registration.
/// </para>
/// </summary>
public static class CheckActions
{
    /// <summary>
    /// "Download" → open <paramref name="url"/> (a software installer) in the system browser. The caption is the
    /// stock "Download" string rather than being built per call. Use <see cref="OpenUrl"/> when the label should
    /// read differently.
    /// </summary>
    public static CheckFailAction Download(string url)
        => OpenUrl(RText.GetOr("Action.Download", "Download"), url, "download");

    /// <summary>
    /// Link to a web page whose caption is given as a <b>resource key</b> (<paramref name="labelKey"/>);
    /// <paramref name="labelFallback"/> is used when no localization has the key. The key is resolved when the
    /// action is created. For a caption you already have as literal text, use <see cref="OpenUrl"/> instead.
    /// </summary>
    public static CheckFailAction OpenUrlKey(string labelKey, string labelFallback, string url, string iconName = "external-link")
        => OpenUrl(RText.GetOr(labelKey, labelFallback), url, iconName);

    /// <summary>
    /// Generic "OpenUrl" remediation - a link to wherever the missing prerequisite lives, e.g. a
    /// "Get the current …" link whose label names the product. <paramref name="iconName"/> picks the button glyph.
    /// </summary>
    public static CheckFailAction OpenUrl(string label, string url, string iconName = "external-link")
        => new(label, iconName, () =>
        {
            // Failures are caught and logged, not rethrown, so a missing browser association or a
            // malformed URL never escapes the action delegate to whatever invoked it.
            try
            {
                // UseShellExecute hands the URL to the OS default browser rather than binding us to one.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                // Logged only after Process.Start returns without throwing; that says the shell
                // accepted the request, not that a page actually loaded.
                RLog.Info("Opened URL {Url}", url);
            }
            catch (Exception ex)
            {
                // The full URL goes into the error log so a bad link can be traced back to the
                // check that produced it.
                RLog.Error(ex, "Failed to open URL {Url}", url);
            }

            // The returned task is already complete whether the launch worked or failed, so a
            // caller awaiting it can't tell the two apart.
            return Task.CompletedTask; // nothing to await - the browser opens out-of-band
        });

    /// <summary>
    /// "Open Firewall" → launches <c>wf.msc</c>, the Windows Defender Firewall with Advanced Security console, so
    /// the user can finish the remediation (allow a port, add an inbound/outbound rule). Windows-only; the
    /// caption and icon are shown wherever a <see cref="CheckFailAction"/> is rendered.
    /// </summary>
    public static CheckFailAction OpenWindowsFirewall()
        => new(RText.GetOr("Action.OpenFirewall", "Open Firewall"), "shield-alert", () =>
        {
            // Same contract as OpenUrl: every exception is swallowed and logged, and the action
            // still completes normally.
            try
            {
                // UseShellExecute resolves the .msc through its registered handler - there is no
                // executable named wf.msc on PATH, so shell-exec is required.
                Process.Start(new ProcessStartInfo("wf.msc") { UseShellExecute = true });
                RLog.Info("Opened Windows Defender Firewall (wf.msc)");
            }
            catch (Exception ex)
            {
                // Catch broadly: Process.Start is the usual throw, but a shell handler failure must not crash the UI.
                RLog.Error(ex, "Failed to open Windows Defender Firewall");
            }

            // Completes immediately; the console's lifetime is independent of this delegate.
            return Task.CompletedTask; // nothing to await - the console opens out-of-band
        });

    /// <summary>
    /// "Open Power Options" → launches the classic Control Panel Power Options applet - the advanced power-plan
    /// settings dialog (<c>control.exe powercfg.cpl,,3</c> = tab 3, "Change advanced power settings"). Windows-only.
    /// </summary>
    public static CheckFailAction OpenPowerOptions()
        => new(RText.GetOr("Action.OpenPowerOptions", "Open Power Options"), "battery-charging", () =>
        {
            // Failures are logged rather than thrown, so the action behaves the same on a machine
            // where control.exe or the applet can't be started.
            try
            {
                // Tab 3 of the applet is the "Advanced settings" pane where the USB selective-suspend setting lives.
                Process.Start(new ProcessStartInfo("control.exe", "powercfg.cpl,,3") { UseShellExecute = true });
                // The log names the exact arguments, which helps when a Windows build maps tab 3
                // to a different pane.
                RLog.Info("Opened advanced power plan settings (control powercfg.cpl,,3)");
            }
            catch (Exception ex)
            {
                // Logged as Error like the other launchers; only the elevated firewall action uses
                // Warning.
                RLog.Error(ex, "Failed to open Windows power options");
            }

            // Nothing is awaited; the applet runs as a separate process.
            return Task.CompletedTask; // nothing to await - the applet opens out-of-band
        });

    /// <summary>
    /// "Open Device Manager" → launches <c>devmgmt.msc</c>, the Device Manager console, so the user can update or
    /// disable the offending device. Windows-only.
    /// </summary>
    public static CheckFailAction OpenDeviceManager()
        => new(RText.GetOr("Action.OpenDeviceManager", "Open Device Manager"), "cpu", () =>
        {
            // Exceptions are caught so a failure to reach the Device Manager handler stays a
            // logged event instead of an unhandled fault.
            try
            {
                // As with wf.msc, devmgmt.msc is a registered handler rather than an executable, so
                // shell-exec (UseShellExecute) is required.
                Process.Start(new ProcessStartInfo("devmgmt.msc") { UseShellExecute = true });
                RLog.Info("Opened Device Manager (devmgmt.msc)");
            }
            catch (Exception ex)
            {
                RLog.Error(ex, "Failed to open Device Manager");
            }

            // Completes at once regardless of outcome, matching the other launchers.
            return Task.CompletedTask;
        });

    /// <summary>
    /// "Open Firewall as Admin" → runs the Windows Defender Firewall console (<c>mmc.exe wf.msc</c>) elevated via
    /// the UAC <c>runas</c> verb, which pops the credential prompt. Windows-only.
    /// </summary>
    public static CheckFailAction OpenWindowsFirewallAsAdmin()
        => new(RText.GetOr("Action.OpenFirewallAsAdmin", "Open Firewall as Admin"), "shield-alert", () =>
        {
            // Elevation goes through mmc.exe with wf.msc as its argument, so the runas verb
            // applies to a real executable.
            try
            {
                // The runas verb only takes effect with UseShellExecute = true; without shell-exec
                // the elevation request would be ignored.
                Process.Start(new ProcessStartInfo("mmc.exe", "wf.msc") { UseShellExecute = true, Verb = "runas" });
                // Reaching this line means the elevated launch was started, which implies the UAC
                // prompt was accepted.
                RLog.Info("Opened Windows Defender Firewall elevated (mmc wf.msc, runas)");
            }
            catch (Exception ex)
            {
                // A UAC prompt that's dismissed throws here.
                RLog.Warning(ex, "Failed to open Windows Defender Firewall elevated");
            }

            // Completes at once; the elevated console is not tracked after launch.
            return Task.CompletedTask;
        });
}
