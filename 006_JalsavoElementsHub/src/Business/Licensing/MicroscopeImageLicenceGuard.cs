/*
 * Decides whether visual work on a device must be refused for lack of a microscope licence.
 * Devices of the two microscope classes are checked, and for them the licence service reports the
 * Microscope module status.
 */
using AutomaticInterface;

using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Licensing;
using Jalsavo.Sdk.Devices.Microscopes.Models;

namespace Jalsavo.ElementsHub.Business.Licensing;

/// <summary>Denies microscope visual work until the active microscope module is licensed.</summary>
[GenerateAutomaticInterface]
public class MicroscopeImageLicenceGuard(ILicenceService licenceService)
    : IMicroscopeImageLicenceGuard
{
    /// <summary>
    /// The comparison ignores case, so "Microscope-UVC" also matches, and any other class is
    /// outside the guard.
    /// </summary>
    public bool AppliesTo(Device device) =>
        string.Equals(device.DeviceClass, "microscope-uvc", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(device.DeviceClass, "microscope-uvc-mock", StringComparison.OrdinalIgnoreCase);

    public string? GetDenialReason(Device device)
    {
        if (!this.AppliesTo(device))
        {
            return null;
        }

        var status = licenceService.GetModuleStatus(MicroscopeModuleIds.Microscope, device);
        // Null means the work is allowed. Otherwise the reason's enum name is returned, so a
        // status with reason Expired yields "Expired".
        return status.IsLicensed ? null : status.Reason.ToString();
    }
}
