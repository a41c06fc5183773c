/*
 * Holds the directory settings other device services read, such as the per-class data directory
 * used for calibration records. Initialize builds fresh ServiceSettings. UpdatePaths then creates
 * the data and log directories and swaps in a copy holding the new paths.
 */
using Jalsavo.Sdk.Devices.Business.Entities;

namespace Jalsavo.Sdk.Devices.Business.Services.DevicesConfiguration
{
    /// <summary>
    /// Service for managing devices configuration and settings
    /// </summary>
    public class DevicesConfigurationService : IDevicesConfigurationService
    {
        /// <summary>
        /// Current service settings
        /// </summary>
        public ServiceSettings ServiceSettings { get; private set; }

        /// <inheritdoc/>
        public void Initialize(string applicationDirectory, string devicesDataDirectory, string devicesLogDirectory)
        {
            // Must run before UpdatePaths, whose with expression copies the current settings and
            // fails if none exist yet.
            this.ServiceSettings = new ServiceSettings
            {
                ApplicationDirectory = applicationDirectory,
                DevicesDataDirectory = devicesDataDirectory,
                DevicesLogDirectory = devicesLogDirectory
            };
            UpdatePaths(devicesDataDirectory, devicesLogDirectory);
        }

        /// <inheritdoc/>
        public void UpdatePaths(string devicesDataDirectory, string devicesLogDirectory)
        {
            //Ensure the directories exist
            if (!System.IO.Directory.Exists(devicesDataDirectory))
            {
                // CreateDirectory also creates missing parent folders. The application directory
                // is stored but never created.
                System.IO.Directory.CreateDirectory(devicesDataDirectory);
            }
            if (!System.IO.Directory.Exists(devicesLogDirectory))
            {
                System.IO.Directory.CreateDirectory(devicesLogDirectory);
            }

            // A new record instance replaces the old one, so code holding the previous
            // ServiceSettings keeps the old paths.
            this.ServiceSettings = this.ServiceSettings with { DevicesDataDirectory = devicesDataDirectory, DevicesLogDirectory = devicesLogDirectory };
        }
    }
}
