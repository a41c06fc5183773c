using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Threading;
using Jalsavo.DataVault.Entities.Business.Measurements;

namespace Jalsavo.Sdk.Devices.Business.Services.DevicesMeasurementStreaming
{
    [GeneratedCode("AutomaticInterface","")]
    public interface IDevicesMeasurementStreamingService
    {
        IAsyncEnumerable<MeasurementComponent> StreamMeasurements(string deviceId, CancellationToken cancellationToken);
    }
}
