/*
 * Keeps one JSON configuration file per device in a configured folder, named from the device class
 * and serial number. Import writes the JSON to a temporary file beside the stored one, lets the
 * device accept it, and only then moves the temporary file over the stored file, so a
 * configuration the device rejects leaves the previous file in place. ApplyStored later replays
 * the stored file onto devices that require configuration, and ImportedAt reports the file's last
 * write time. A lock serializes the final move among callers of one instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using AutomaticInterface;

using Microsoft.Extensions.Configuration;

using Jalsavo.ElementsHub.Business.Core;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Devices.Business.Entities;

#pragma warning disable AVS912 // Member is not referenced in the solution.

namespace Jalsavo.ElementsHub.Business.Devices
{
    /// <summary>
    /// The configurations device settings are saved in.
    /// </summary>
    [GenerateAutomaticInterface]
    public sealed class DeviceConfigurations : IDeviceConfigurations
    {
        /// <summary>
        /// The setting for the folder the configurations are saved in.
        /// </summary>
        public const string FolderSetting = "Devices:ConfigurationsFolder";
        private readonly string _folder;
        private readonly object _lock = new();
        private readonly System.IServiceProvider _services;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceConfigurations"/> class.
        /// </summary>
        /// <param name="configuration">The application configuration.</param>
        /// <param name="services">The application services.</param>
        public DeviceConfigurations(IConfiguration configuration, System.IServiceProvider services)
        {
            // A missing or empty setting falls back to Devices/Configurations under the local
            // application data folder.
            _folder = configuration[FolderSetting] is { Length: > 0 } setting ? setting : Path.Combine(AppService.LocalAppData, "Devices", "Configurations");
            DeviceClassAliases.CarryOverFiles(_folder);
            _services = services;
        }

        /// <inheritdoc/>
        public async Task Import(Device device, string json)
        {
            var path = PathOf(device);
            var staged = Stage(path, json);
            try
            {
                // If the device throws here, the move is skipped, the exception propagates, and
                // the finally block removes the staged file.
                await device.ImportConfiguration(json);
                lock (_lock)
                {
                    File.Move(staged, path, overwrite: true);
                }
            }
            finally
            {
                // After a successful move the staged file no longer exists, so this only cleans up
                // after a failure.
                if (File.Exists(staged))
                {
                    File.Delete(staged);
                }
            }

            RLog.Info("Configuration imported for {DeviceClass} {Serial}.", device.DeviceClass, device.SerialNumber);
        }

        /// <inheritdoc/>
        public DateTimeOffset? ImportedAt(Device device)
        {
            var path = PathOf(device);
            // The write time is read as UTC and given a zero offset; null means nothing has been
            // imported for this device.
            return File.Exists(path) ? new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero) : null;
        }

        /// <inheritdoc/>
        public async Task ApplyStored(Device device)
        {
            if (!device.RequiresConfiguration)
            {
                return;
            }

            var path = PathOf(device);
            if (File.Exists(path))
            {
                try
                {
                    await device.ImportConfiguration(await File.ReadAllTextAsync(path));
                    RLog.Info("Stored configuration applied to {DeviceClass} {Serial}.", device.DeviceClass, device.SerialNumber);
                }
                catch (System.Exception exception)
                {
                    // Failures are logged rather than rethrown, so a bad stored file does not fail
                    // the caller.
                    RLog.Warning("The stored configuration of {DeviceClass} {Serial} ({File}) could not be applied: {Message}", device.DeviceClass, device.SerialNumber, path, exception.Message);
                }
            }
        }

        private string PathOf(Device device)
        {
            return Path.Combine(_folder, FileNameOf(device.DeviceClass) + "_" + FileNameOf(device.SerialNumber) + ".json");
        }

        private static string FileNameOf(string name)
        {
            // Each character that is invalid in a file name becomes '_', e.g. class "X/1" and
            // serial "42" give "X_1_42.json".
            return new string(name.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character).ToArray());
        }

        private string Stage(string path, string json)
        {
            Directory.CreateDirectory(_folder);
            // Staging next to the target keeps the later move inside the same folder.
            var staged = path + ".tmp";
            File.WriteAllText(staged, json);
            // An empty json string also produces a zero-length file and is rejected here.
            if (new FileInfo(staged).Length == 0)
            {
                File.Delete(staged);
                throw new IOException("The configuration could not be written to " + staged + ".");
            }

            return staged;
        }
    }
}
