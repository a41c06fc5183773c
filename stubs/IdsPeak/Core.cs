// Stand-in for the IDS peak .NET SDK (namespace peak.core): finds no camera; the device, stream and buffer types exist only for the callers' signatures.
namespace peak.core;

public enum DeviceAccessType
{
    ReadOnly,
    Control,
    Exclusive
}

public enum DataStreamFlushMode
{
    DiscardAll
}

public sealed class DeviceManager
{
    private static readonly DeviceManager _instance = new();

    private DeviceManager()
    {
    }

    public static DeviceManager Instance() => _instance;

    /// <summary>
    /// Update is empty and Devices returns an empty list here, unlike the IDS peak DeviceManager,
    /// where Update searches for cameras and Devices lists those found, so no descriptor, device or
    /// stream is ever created.
    /// </summary>
    public void Update()
    {
    }

    public IReadOnlyList<DeviceDescriptor> Devices() => [];
}

public sealed class DeviceDescriptor
{
    private DeviceDescriptor()
    {
    }

    public bool IsOpenable() => false;
    public string UserDefinedName() => string.Empty;
    public string ModelName() => string.Empty;
    public string TLType() => string.Empty;
    public Device OpenDevice(DeviceAccessType accessType) => throw peak.Library.NoCamera();
}

public sealed class Device : IDisposable
{
    private Device()
    {
    }

    public RemoteDevice RemoteDevice() => throw peak.Library.NoCamera();
    public IReadOnlyList<DataStreamDescriptor> DataStreams() => throw peak.Library.NoCamera();
    public void Dispose()
    {
    }
}

public sealed class RemoteDevice
{
    private RemoteDevice()
    {
    }

    public IReadOnlyList<NodeMap> NodeMaps() => throw peak.Library.NoCamera();
}

public sealed class DataStreamDescriptor
{
    private DataStreamDescriptor()
    {
    }

    public DataStream OpenDataStream() => throw peak.Library.NoCamera();
}

public sealed class NodeMap
{
    private NodeMap()
    {
    }

    public T FindNode<T>(string name) where T : nodes.Node => throw peak.Library.NoCamera();
}

public sealed class DataStream : IDisposable
{
    private DataStream()
    {
    }

    public uint NumBuffersAnnouncedMinRequired() => throw peak.Library.NoCamera();
    public Buffer AllocAndAnnounceBuffer(uint size, IntPtr userPtr) => throw peak.Library.NoCamera();
    public void QueueBuffer(Buffer buffer) => throw peak.Library.NoCamera();
    public void RevokeBuffer(Buffer buffer) => throw peak.Library.NoCamera();
    public IReadOnlyList<Buffer> AnnouncedBuffers() => throw peak.Library.NoCamera();
    public void StartAcquisition() => throw peak.Library.NoCamera();
    public void StopAcquisition() => throw peak.Library.NoCamera();
    public void Flush(DataStreamFlushMode mode) => throw peak.Library.NoCamera();
    public bool IsGrabbing() => false;
    public Buffer WaitForFinishedBuffer(uint timeoutMilliseconds) => throw peak.Library.NoCamera();
    public void Dispose()
    {
    }
}

public sealed class Buffer : IDisposable
{
    private Buffer()
    {
    }

    public ulong PixelFormat() => throw peak.Library.NoCamera();
    public IntPtr BasePtr() => throw peak.Library.NoCamera();
    public ulong Size() => throw peak.Library.NoCamera();
    public ulong Width() => throw peak.Library.NoCamera();
    public ulong Height() => throw peak.Library.NoCamera();
    public void Dispose()
    {
    }
}
