namespace Jalsavo.Sdk.Devices.Glossmeters.Business;

/// <summary>GATT service / characteristic UUIDs used by the Jalsavo glossmeter devices.</summary>
public static class GlossmeterServiceUuids
{
    /// <summary>Glossmeter measurement service UUID.</summary>
    public static readonly Guid MeasurementService = Guid.Parse("49535343-fe7d-4ae5-8fa9-9fafd205e455");

    /// <summary>Glossmeter measurement characteristic UUID (notification subscribe target).</summary>
    public static readonly Guid MeasurementCharacteristic = Guid.Parse("49535343-1e4d-4bd9-ba61-23c647249616");

    /// <summary>Device-info service UUID (used to locate the glossmeter).</summary>
    public static readonly Guid DeviceInfoService = Guid.Parse("ef9b2fb9-dc06-4432-8f46-f292abec4e93");

    /// <summary>Device-info characteristic UUID (read after connect to obtain the serial number).</summary>
    public static readonly Guid DeviceInfoCharacteristic = Guid.Parse("64767bab-ea07-4f78-9796-3b27cf565029");

    /// <summary>Remote control characteristic UUID (writes <c>'R'</c> to remote-trigger a measurement).</summary>
    public static readonly Guid RemoteControlCharacteristic = Guid.Parse("49535343-8841-43f4-a8d4-ecbe34729bb3");
}
