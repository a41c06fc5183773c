/*
 * Contract exposing service settings. It is set up with application, data and log directories, and
 * afterwards can change only the data and log paths.
 */
using Jalsavo.Sdk.Devices.Business.Entities;

namespace Jalsavo.Sdk.Devices.Business.Services.DevicesConfiguration
{
    public interface IDevicesConfigurationService
    {
        ServiceSettings ServiceSettings { get; }

        void Initialize(string applicationDirectory, string devicesDataDirectory, string devicesLogDirectory);

        void UpdatePaths(string devicesDataDirectory, string devicesLogDirectory);
    }
}
