/*
 * Declares the developer-facing client contract for virtual cameras. Callers can list
 * IdVirtualCamera entries, or select a scene on one camera addressed by serial number and get an
 * IdVirtualCamera back. Calls come in plain and WithHttpInfo forms, the latter wrapping the result
 * in ApiResponse. The async interface repeats them with an optional CancellationToken, and
 * IDeveloperApi combines sync and async.
 */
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
    public interface IDeveloperApiSync : IApiAccessor
    {
        /// <summary>
        /// Returns the cameras as a List of IdVirtualCamera and takes no filter arguments.
        /// </summary>
        List<Jalsavo.ElementsHub.Client.Model.IdVirtualCamera> GetVirtualCameras();

        Jalsavo.ElementsHub.Client.Client.ApiResponse<List<Jalsavo.ElementsHub.Client.Model.IdVirtualCamera>> GetVirtualCamerasWithHttpInfo();

        /// <summary>
        /// The camera is chosen by serial number rather than by a device id. The scene argument is
        /// optional and defaults to default(IdVirtualCameraScene), and an IdVirtualCamera is
        /// returned.
        /// </summary>
        Jalsavo.ElementsHub.Client.Model.IdVirtualCamera SelectScene(string serialNumber, Jalsavo.ElementsHub.Client.Model.IdVirtualCameraScene idVirtualCameraScene = default(Jalsavo.ElementsHub.Client.Model.IdVirtualCameraScene));

        /// <summary>
        /// Same call, with the camera wrapped in ApiResponse.
        /// </summary>
        Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.IdVirtualCamera> SelectSceneWithHttpInfo(string serialNumber, Jalsavo.ElementsHub.Client.Model.IdVirtualCameraScene idVirtualCameraScene = default(Jalsavo.ElementsHub.Client.Model.IdVirtualCameraScene));
    }

    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    public interface IDeveloperApiAsync : IApiAccessor
    {
        System.Threading.Tasks.Task<List<Jalsavo.ElementsHub.Client.Model.IdVirtualCamera>> GetVirtualCamerasAsync(System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken));

        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<List<Jalsavo.ElementsHub.Client.Model.IdVirtualCamera>>> GetVirtualCamerasWithHttpInfoAsync(System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken));

        /// <summary>
        /// Async counterpart of SelectScene. Since both trailing parameters are optional, passing a
        /// token without a scene needs a named argument.
        /// </summary>
        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Model.IdVirtualCamera> SelectSceneAsync(string serialNumber, Jalsavo.ElementsHub.Client.Model.IdVirtualCameraScene idVirtualCameraScene = default(Jalsavo.ElementsHub.Client.Model.IdVirtualCameraScene), System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken));

        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.IdVirtualCamera>> SelectSceneWithHttpInfoAsync(string serialNumber, Jalsavo.ElementsHub.Client.Model.IdVirtualCameraScene idVirtualCameraScene = default(Jalsavo.ElementsHub.Client.Model.IdVirtualCameraScene), System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken));
    }

    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    public interface IDeveloperApi : IDeveloperApiSync, IDeveloperApiAsync
    {
    }
}
