using System.Text.Json;

using Jalsavo.SeltaVex.Logger;

namespace Jalsavo.Sdk.Devices.Microscopes.Business.Settings;

/// <summary>
/// Persists <see cref="MicroscopeSettings"/> to JSON files on disk, one per device.
/// </summary>
/// <remarks>
/// <para>
/// On-disk layout is deliberately simple: one folder of files, <c>&lt;serial&gt;_microscope-settings.json</c>
/// per device, human readable
/// thanks to <see cref="JsonSerializerOptions.WriteIndented"/>. Access is guarded by a single internal
/// lock so <see cref="Load"/> and <see cref="Save"/> may safely be called from multiple threads.
/// </para>
/// <para>
/// This type merely plumbs in settings, it doesn't care what those settings mean.
/// </para>
/// </remarks>
public sealed class MicroscopeSettingsStore
{
	public MicroscopeSettingsStore(string dataDirectory)
	{
		_dataDirectory = dataDirectory;
		_fileLock = new System.Threading.Lock();
	}

	/// <summary>
	/// Camel case on write with case-insensitive reads lets hand-edited files still load whatever
	/// the property casing.
	/// </summary>
	private static readonly JsonSerializerOptions _jsonOptions = new()
	{
		WriteIndented = true,
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		PropertyNameCaseInsensitive = true,
	};

	private string _dataDirectory;
	private readonly System.Threading.Lock _fileLock;

	/// <summary>
	/// Loads the settings saved for the given device, or default settings when none are saved
	/// or the file cannot be read.
	/// </summary>
	public MicroscopeSettings Load(string serialNumber)
	{
		string path = PathFor(serialNumber);
		// Reads share the lock with writes so a load never sees a file half written by a
		// concurrent save.
		using (_fileLock.EnterScope())
		{
			if (File.Exists(path) is false)
				return new();

			// A corrupt or unreadable file yields defaults instead of an exception, and a literal
			// null JSON document deserializes to null, which is also replaced by defaults.
			try
			{
				MicroscopeSettings? result = JsonSerializer.Deserialize<MicroscopeSettings>(File.ReadAllText(path), _jsonOptions);
				return result ?? new();
			}
			catch (Exception exception)
			{
				RLog.Error(exception, "Could not read microscope settings from {Path}; using defaults.", path);
				return new();
			}
		}
	}

	/// <summary>
	/// Saves the settings against the given device serial number.
	/// </summary>
	public void Save(string serialNumber, MicroscopeSettings settings)
	{
		string path = PathFor(serialNumber);
		using (_fileLock.EnterScope())
		{
			try
			{
				// The folder is created lazily on first save, so loads against a missing folder
				// just return defaults.
				if (Directory.Exists(_dataDirectory) is false)
					Directory.CreateDirectory(_dataDirectory);

				File.WriteAllText(path, JsonSerializer.Serialize(settings, _jsonOptions));
			}
			catch (Exception exception)
			{
				// Persistence failures should not crash the caller; simply log and carry on.
				RLog.Error(exception, "Could not write microscope settings to {Path}.", path);
			}
		}
	}

	/// <summary>
	/// The serial number is inserted into the file name as is, so two devices with the same serial
	/// share one file.
	/// </summary>
	private string PathFor(string serialNumber)
		=> Path.Combine(_dataDirectory, $"{serialNumber}_microscope-settings.json");
}
