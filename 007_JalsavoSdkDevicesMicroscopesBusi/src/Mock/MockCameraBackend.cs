using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.Sdk.Devices.Microscopes.Business.Cameras;
using Jalsavo.Sdk.Devices.Microscopes.Business.Discovery;
using Jalsavo.Sdk.Devices.Microscopes.Business.Errors;

namespace Jalsavo.Sdk.Devices.Microscopes.Business.Mock;

/// <summary>
/// Hardware-free <see cref="ICameraBackend"/> for development and tests.
/// </summary>
/// <remarks>
/// The catalogue is kept small and fixed: one instrument with a genuine-style serial
/// number, and one whose serial number is synthetic.
/// </remarks>
public sealed class MockCameraBackend : ICameraBackend
{
	public const string PrimarySerialNumber = "MOCK-MICROSCOPE-1";
	public const string SecondarySerialNumber = "LOC-BEEF-0002-MOCK";

	/// <summary>
	/// The two entries cover both serial kinds: a real-style serial and a synthetic one, so code
	/// that treats synthetic serials differently can be exercised.
	/// </summary>
	private static readonly CameraIdentity[] _cameras =
	[
		new CameraIdentity
		{
			DeviceId = @"\\?\usb#vid_beef&pid_0001&mi_00#mock1#{e5323777-f976-4f5b-9b55-b94699c46e44}\global",
			DisplayName = "Mock Microscope 4K",
			VendorId = "BEEF",
			ProductId = "0001",
			SerialNumber = PrimarySerialNumber,
			IsSyntheticSerialNumber = false,
			HardwareId = @"USB\VID_BEEF&PID_0001",
		},
		new CameraIdentity
		{
			DeviceId = @"\\?\usb#vid_beef&pid_0002&mi_00#mock2#{e5323777-f976-4f5b-9b55-b94699c46e44}\global",
			DisplayName = "Mock Microscope HD",
			VendorId = "BEEF",
			ProductId = "0002",
			SerialNumber = SecondarySerialNumber,
			IsSyntheticSerialNumber = true,
			HardwareId = @"USB\VID_BEEF&PID_0002",
		},
	];

	public event EventHandler<CameraIdentity>? CameraArrived;
	public event EventHandler<string>? CameraRemoved;

	public Task<IReadOnlyList<CameraIdentity>> EnumerateCameras()
		=> Task.FromResult<IReadOnlyList<CameraIdentity>>(_cameras);

	public Task<ICameraSession> OpenCamera(CameraIdentity identity, CameraSessionOptions options)
	{
		// Matching is on serial number only, case-insensitively; device id and other fields of the
		// requested identity are ignored, so an identity carrying a known serial opens even if its
		// other fields differ.
		CameraIdentity? match = _cameras.FirstOrDefault(candidate => string.Equals(candidate.SerialNumber, identity.SerialNumber, StringComparison.OrdinalIgnoreCase));
		if (match is null)
		{
			// An unknown serial surfaces the same camera-not-found error code a real backend would
			// use, so callers' error handling can be tested without hardware.
			var exception = new DeviceConnectException(MicroscopeErrorCodes.E73CameraNotFound.ToString(),
				$"The mock backend has no camera with serial number \"{identity.SerialNumber}\".",
				ExceptionCategory.Read);
			throw exception;
		}

		return Task.FromResult<ICameraSession>(new MockCameraSession(match, options));
	}

	/// <summary>
	/// Watching is a no-op; the arrival and removal events fire only when a test calls the simulate
	/// methods, and nothing is added to or removed from the fixed catalogue when they do.
	/// </summary>
	public void StartWatching()
	{
		// Nothing to watch - hotplug is driven explicitly through the Simulate methods.
	}

	public void StopWatching()
	{
		// Nothing to watch.
	}

	/// <summary>Raises <see cref="CameraArrived"/> for a synthetic instrument, as if plugged in at once.</summary>
	public void SimulateArrival(CameraIdentity identity)
		=> CameraArrived?.Invoke(this, identity);

	/// <summary>Raises <see cref="CameraRemoved"/> for a previously simulated arrival.</summary>
	public void SimulateRemoval(string deviceId)
		=> CameraRemoved?.Invoke(this, deviceId);
}
