/*
 * Runs a calibration on a device the hub lists as connected, with its parameters converted to
 * plain values by the shared helper.
 */
namespace Zalralix.Services.Intents.Devices;

public sealed class ExecuteCalibrationHandler(IElementsHubService hub) : IntentHandler<ExecuteCalibration>
{
    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(ExecuteCalibration intent, IntentContext context)
    {
        var prerequisites = await HubChecks.Reachable(hub, context.CancellationToken);
        // Any unmet hub prerequisite ends the check here, before the device list is consulted.
        if (prerequisites.Any(prerequisite => !prerequisite.Satisfied))
        {
            return prerequisites;
        }

        // An unlisted device yields an unmet prerequisite that proposes ConnectDevice.
        return hub.ConnectedDevices.Any(device => device.Identifier == intent.DeviceIdentifier)
            ? [Prerequisite.Met("device")]
            : [Prerequisite.Unmet("device", $"Device '{intent.DeviceIdentifier}' is not connected.", new ConnectDevice(intent.DeviceIdentifier))];
    }

    protected override Task RunAsync(ExecuteCalibration intent, IntentContext context)
    {
        return hub.ExecuteCalibration(intent.DeviceIdentifier, intent.CalibrationKey, HubChecks.Parameters(intent.Parameters), context.CancellationToken);
    }
}
