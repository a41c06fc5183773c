using BlueHaze.Core;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;

namespace Jalsavo.Sdk.Devices.BlueHaze.Business.Mock;

/// <summary>
/// Devices/Camera/BlueHaze - mock. Serves a simulated camera and analyser that
/// share one simulated rig.
/// </summary>
public class BlueHazeMockDevice : BlueHazeDevice
{
	public BlueHazeMockDevice(ILifecycle lifecycle)
		: base(lifecycle)
	{
	}

	protected override Task<(IBlueHazeCamera Camera, IBlueHazeAnalyser? Analyser)> OpenRig(string? analyserPort)
	{
		// Each open makes a new rig, so angle and haze reset on every connect.
		var rig = new SimulatedRig();
		IBlueHazeCamera camera = new SimulatedCamera(rig);
		IBlueHazeAnalyser analyser = new SimulatedAnalyser(rig);
		// The mock always supplies an analyser, although the contract allows null.
		return Task.FromResult((camera, analyser));
	}

	protected override Task CloseRig() => Task.CompletedTask;
}
