/*
 * Connects a device through the hub once the shared hub check finds the hub available and
 * answering.
 */
namespace Zalralix.Services.Intents.Devices;

public sealed class ConnectDeviceHandler(IElementsHubService hub) : IntentHandler<ConnectDevice>
{
    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(ConnectDevice intent, IntentContext context)
    {
        return await HubChecks.Reachable(hub, context.CancellationToken);
    }

    protected override async Task RunAsync(ConnectDevice intent, IntentContext context)
    {
        var device = await hub.ConnectDevice(intent.DeviceIdentifier, context.CancellationToken);
        // Outputs the identifier the hub returns for the connected device, together with its
        // serial number.
        context.Output["deviceIdentifier"] = device.Identifier;
        context.Output["serialNumber"] = device.SerialNumber;
    }
}
