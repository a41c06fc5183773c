using System.Linq;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.ElementsHub.Business.Core;
using System.ComponentModel.DataAnnotations;

#nullable enable

namespace Jalsavo.ElementsHub.Endpoints.Scan.Satellite;

/// <summary>
///     Entity to Dto mapper for <see cref="ActiveDeviceScan"/>.
/// </summary>
public static class DeviceScanMapper
{
    /// <summary>
    ///     Maps <see cref="Jalsavo.ElementsHub.Endpoints.Scan.Satellite.StartScanRequestV1Dto"/> to <see cref="Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities.StartScanRequest"/>.
    /// </summary>
    public static StartScanRequest ToEntity(this StartScanRequestV1Dto request)
    {
        return new StartScanRequest
        {
            DeviceClass = DeviceClassAliases.Resolve(request.DeviceClass),
            SerialNumberFilter = request.SerialNumberFilter,
            IpAddressFilter = request.IpAddressFilter
        };
    }

    /// <summary>
    ///     Maps from <see cref="ScanFilter"/> to <see cref="ScanFilterV1Dto"/>.
    /// </summary>
    public static ScanFilterV1Dto ToV1Dto(this ScanFilter filter)
    {
        return new ScanFilterV1Dto
        {
            DeviceClass     = filter.DeviceClass,
            SerialNumberFilter = filter.SerialNumberFilter,
            IpAddressFilter    = filter.IpAddressFilter
        };
    }

    /// <summary>
    ///     Maps from <see cref="ActiveDeviceScan"/> to <see cref="ActiveDeviceScanV1Dto"/>.
    /// </summary>
    public static ActiveDeviceScanV1Dto ToV1Dto(this ActiveDeviceScan scan)
    {
        return new ActiveDeviceScanV1Dto
        {
            Identifier     = scan.Identifier,
            ScanFilter     = scan.ScanFilter?.ToV1Dto()!,
            Status         = scan.Status.ToLowerCamelCase(),
            FoundDevices   = scan.FoundDevices?.ToArray(),
            Progress       = scan.Progress,
            ProgressLabel   = scan.ProgressLabel,
            ErrorCode       = scan.ErrorCode,
            ErrorMessage    = scan.ErrorMessage
        };
    }
}
