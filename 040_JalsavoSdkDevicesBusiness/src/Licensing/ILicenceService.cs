/*
 * Contract for asking the licence status of a module for a device, together with the reasons a
 * licence can be unavailable. Licensed is 0.
 */
using System;
using Jalsavo.Sdk.Devices.Business.Entities;

namespace Jalsavo.Sdk.Devices.Business.Licensing
{
    public interface ILicenceService
    {
        LicenceModuleStatus GetModuleStatus(Guid moduleId, Device device);
    }

    public enum LicenceUnavailableReason
    {
        Licensed = 0,
        NotFound = 1,
        Expired = 2,
        WrongDevice = 3,
        InvalidSignature = 4
    }
}
