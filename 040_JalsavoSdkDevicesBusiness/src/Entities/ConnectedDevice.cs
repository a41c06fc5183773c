namespace Jalsavo.Sdk.Devices.Business.Entities;

/// <summary>
/// A device created by DevicesFactory, which passes the shared lifecycle to the constructor.
/// </summary>
public abstract class ConnectedDevice : Device
{
    protected ILifecycle? Lifecycle { get; }

    protected ConnectedDevice()
    {
    }

    protected ConnectedDevice(ILifecycle lifecycle)
    {
        Lifecycle = lifecycle;
    }
}
