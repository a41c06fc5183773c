using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Polly;
using Jalsavo.ElementsHub.Client.Client;
using Jalsavo.ElementsHub.Client.Model;

namespace Jalsavo.ElementsHub.Client.Api
{
    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    public interface IDeviceClassesApiSync : IApiAccessor
    {
        List<Jalsavo.ElementsHub.Client.Model.DeviceClass> GetDeviceClasses();

        Jalsavo.ElementsHub.Client.Client.ApiResponse<List<Jalsavo.ElementsHub.Client.Model.DeviceClass>> GetDeviceClassesWithHttpInfo();
    }

    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    public interface IDeviceClassesApiAsync : IApiAccessor
    {
        System.Threading.Tasks.Task<List<Jalsavo.ElementsHub.Client.Model.DeviceClass>> GetDeviceClassesAsync(System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken));

        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<List<Jalsavo.ElementsHub.Client.Model.DeviceClass>>> GetDeviceClassesWithHttpInfoAsync(System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken));
    }

    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    public interface IDeviceClassesApi : IDeviceClassesApiSync, IDeviceClassesApiAsync
    {
    }
}
