/*
 * Declares a per-device licence check: whether it applies to a device, and a nullable reason for
 * refusing it.
 */
using Jalsavo.Sdk.Devices.Business.Entities;

namespace Jalsavo.ElementsHub.Business.Licensing;

/// <summary>Interface of <see cref="MicroscopeImageLicenceGuard"/>.</summary>
public interface IMicroscopeImageLicenceGuard
{
    bool AppliesTo(Device device);

    string? GetDenialReason(Device device);
}
