/*
 * Exposes Elements Hub queries to the model as read-only tools. Every method checks
 * `hub.IsAvailable` first, then either forwards to the matching hub call or returns the
 * `Unavailable` text. The return type is `object`, so a hub result and that message travel back
 * the same way. The scan tool is the only one with its own control flow: it bounds a streaming hub
 * scan with a timeout linked to the caller's token and keeps only the last list the hub yielded.
 */
using System.ComponentModel;

namespace Zalralix.Services.Ai.Tools;

/// <summary>
/// Instrument discovery and I/O over the Elements Hub. Returns the tool's string when no hub is running rather than raising, so the model reads the reason.
/// </summary>
public sealed class DeviceAiTools : AiToolset
{
	private readonly IElementsHubService hub;

	/// <summary>
	/// Returned in place of a result by every tool whenever `hub.IsAvailable` is false, so the
	/// model gets an explanation instead of an empty list.
	/// </summary>
	private const string Unavailable = "No Elements Hub is available in this installation, so no instruments can be reached. Measurements can still be imported from files.";


	public DeviceAiTools( IElementsHubService hub)
	{
		this.hub = hub;
	}


	[ AiTool( "list_device_classes", "List device classes", AiToolAccess.Read)]
	[ Description( "Lists the device classes the Elements Hub can scan for (e.g. glossmeter, aesthetix). Result: a list of { identifier, title, isMock, imageUrl }.")]
	private async Task<object> ListDeviceClasses( CancellationToken cancellationToken = default)
	{
		// The hub call is awaited only when the hub is available; otherwise the string goes back
		// through the same `object` result.
		return hub.IsAvailable ? await hub.GetDeviceClasses( cancellationToken) : Unavailable;
	}


	[ AiTool( "list_connected_devices", "List connected devices", AiToolAccess.Read)]
	[ Description( "Lists the instruments connected through the Elements Hub now. Result: a list of { identifier, deviceClass, serialNumber }.")]
	private object ListConnectedDevices()
	{
		// Synchronous because `ConnectedDevices` is a property read, so this tool takes no
		// cancellation token.
		return hub.IsAvailable ? hub.ConnectedDevices : Unavailable;
	}


	[ AiTool( "scan_for_devices", "Scan for devices", AiToolAccess.Read)]
	[ Description( "Scans for available instruments of a device class for a few seconds and returns those found, without connecting to them.")]
	private async Task<object> ScanForDevices(

		[Description( "Device class to scan for, from list_device_classes.")] string deviceClass,
		[Description( "How long to scan, in seconds (1-60, default 8).")] int timeoutSeconds = 8,	CancellationToken cancellationToken = default)
	{
		if( hub.IsAvailable is false)
		{
			return Unavailable;
		}

		using CancellationTokenSource scan = CancellationTokenSource.CreateLinkedTokenSource( cancellationToken);
		// The timeout is clamped before use: 0 becomes 1 second, 120 becomes 60, and the default
		// stays at 8. Because the source is linked, either the caller's cancellation or the
		// timeout stops the scan.
		scan.CancelAfter( TimeSpan.FromSeconds( Math.Clamp( timeoutSeconds, 1, 60)));

		// Starts as an empty array, so a scan that yields nothing before the timeout returns an
		// empty list rather than null.
		IReadOnlyList<ElementsHubDevice> latest = Array.Empty<ElementsHubDevice>();
		
		// Reaching the timeout is the normal way a scan ends. The filter swallows the cancellation
		// only when the scan source was cancelled and the caller's token was not, so a
		// cancellation by the caller still propagates.
		try
		{
			await foreach( IReadOnlyList<ElementsHubDevice> found in hub.ScanForDevices( deviceClass, scan.Token))
			{
				// Each yielded list replaces the previous one, so the result is the hub's latest
				// list, not a union of every list it yielded.
				latest = found;
			}
		}
		catch( OperationCanceledException) when( scan.IsCancellationRequested && cancellationToken.IsCancellationRequested is false)
		{

		}

		return latest;
	}


	[ AiTool( "list_measurement_triggers", "List measurement triggers", AiToolAccess.Read)]
	[ Description( "Lists the measurement triggers a connected instrument offers, with their parameters (for connect_and_measure).")]
	private async Task<object> ListMeasurementTriggers( [ Description( "Identifier of the connected device, from list_connected_devices.")] string deviceIdentifier, CancellationToken cancellationToken = default)
	{
		return hub.IsAvailable ? await hub.GetMeasurementTriggers( deviceIdentifier, cancellationToken) : Unavailable;
	}


	[ AiTool( "list_measurement_profiles", "List measurement profiles", AiToolAccess.Read)]
	[ Description( "Lists the measurement profiles a connected instrument offers (licensed presets such as the Aesthetix's) and whether each is licensed. Pass one's identifier as profileId to connect_and_measure; without it the preferred licensed profile is used.")]
	private async Task<object> ListMeasurementProfiles( [ Description( "Identifier of the connected device, from list_connected_devices.")] string deviceIdentifier, CancellationToken cancellationToken = default)
	{
		return hub.IsAvailable ? await hub.GetMeasurementProfiles( deviceIdentifier, cancellationToken) : Unavailable;
	}


	[ AiTool( "list_calibrations", "List calibrations", AiToolAccess.Read)]
	[ Description( "Lists the calibration routines a connected instrument offers, with their parameters (for execute_calibration).")]
	private async Task<object> ListCalibrations( [ Description( "Identifier of the connected device, from list_connected_devices.")] string deviceIdentifier, CancellationToken cancellationToken = default)
	{
		return hub.IsAvailable ? await hub.GetCalibrations( deviceIdentifier, cancellationToken) : Unavailable;
	}


	[ AiTool( "get_calibration_status", "Read calibration status", AiToolAccess.Read)]
	[ Description( "Returns the calibration status of a connected instrument per calibration (e.g. notCalibrated, calibrationValid, calibrationOverdue) with the last calibration time.")]
	private async Task<object> GetCalibrationStatus( [ Description( "Identifier of the connected device, from list_connected_devices.")] string deviceIdentifier, CancellationToken cancellationToken = default)
	{
		return hub.IsAvailable ? await hub.GetCalibrationStatus( deviceIdentifier, cancellationToken) : Unavailable;
	}
}
