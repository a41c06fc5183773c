/*
 * Declares the client contract for available devices: fetch one by id, list them all, or read one
 * named property of a device. Each call has a plain form that returns the model and a WithHttpInfo
 * form that wraps it in ApiResponse. The async interface mirrors the sync one with an optional
 * CancellationToken, and IAvailableDevicesApi joins both.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Polly;
using Jalsavo.ElementsHub.Client.Client;
using Jalsavo.ElementsHub.Client.Model;

namespace Jalsavo.ElementsHub.Client.Api
{
    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    public interface IAvailableDevicesApiSync : IApiAccessor
    {
        AvailableDevice GetAvailableDevice(string deviceId);

        /// <summary>
        /// Same request as GetAvailableDevice, with the device returned inside an ApiResponse
        /// instead of bare.
        /// </summary>
        Jalsavo.ElementsHub.Client.Client.ApiResponse< AvailableDevice > GetAvailableDeviceWithHttpInfo(string deviceId);

        List<AvailableDevice> GetAvailableDevices();

        Jalsavo.ElementsHub.Client.Client.ApiResponse< List<AvailableDevice> > GetAvailableDevicesWithHttpInfo();

        /// <summary>
        /// The property value is typed only as Object, so callers must inspect or cast its runtime
        /// type themselves.
        /// </summary>
        Object GetDeviceProperty(string deviceId, string propertyName);

        Jalsavo.ElementsHub.Client.Client.ApiResponse< Object > GetDevicePropertyWithHttpInfo(string deviceId, string propertyName);
    }

    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    public interface IAvailableDevicesApiAsync : IApiAccessor
    {
        /// <summary>
        /// Leaving the token at its default means the call cannot be cancelled through it.
        /// </summary>
        System.Threading.Tasks.Task<AvailableDevice> GetAvailableDeviceAsync(string deviceId, CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<AvailableDevice>> GetAvailableDeviceWithHttpInfoAsync(string deviceId, CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<List<AvailableDevice>> GetAvailableDevicesAsync(CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<List<AvailableDevice>>> GetAvailableDevicesWithHttpInfoAsync(CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<Object> GetDevicePropertyAsync(string deviceId, string propertyName, CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<Object>> GetDevicePropertyWithHttpInfoAsync(string deviceId, string propertyName, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    public interface IAvailableDevicesApi : IAvailableDevicesApiSync, IAvailableDevicesApiAsync
    {
    }
}
