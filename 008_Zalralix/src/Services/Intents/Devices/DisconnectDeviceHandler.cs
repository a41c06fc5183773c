/*
 * Disconnects a device through the hub once the shared hub check finds it available and answering.
 * The run returns the hub's task directly and writes no output.
 */
namespace Zalralix.Services.Intents.Devices;

public sealed class DisconnectDeviceHandler(IElementsHubService hub) : IntentHandler<DisconnectDevice>
{
    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(DisconnectDevice intent, IntentContext context)
    {
        return await HubChecks.Reachable(hub, context.CancellationToken);
    }

    protected override Task RunAsync(DisconnectDevice intent, IntentContext context)
    {
        return hub.DisconnectDevice(intent.DeviceIdentifier, context.CancellationToken);
    }
}
