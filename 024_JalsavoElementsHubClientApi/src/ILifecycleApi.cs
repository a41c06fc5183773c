/*
 * Declares the client contract for application lifecycle calls: exit the application, initialize
 * services with optional settings, and shut services down. None of them returns data. The
 * WithHttpInfo forms give an ApiResponse of Object, and the async forms take an optional
 * CancellationToken.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Threading;
using Jalsavo.ElementsHub.Client.Client;
using Jalsavo.ElementsHub.Client.Model;

namespace Jalsavo.ElementsHub.Client.Api
{
    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    public interface ILifecycleApi : IApiAccessor
    {
        void ExitApplication();

        ApiResponse<Object> ExitApplicationWithHttpInfo();

        /// <summary>
        /// ServiceSettings is nullable and defaults to null, so the call can be made without
        /// settings.
        /// </summary>
        void InitializeServices(ServiceSettings? serviceSettings = default);

        ApiResponse<Object> InitializeServicesWithHttpInfo(ServiceSettings? serviceSettings = default);

        void ShutdownServices();

        ApiResponse<Object> ShutdownServicesWithHttpInfo();

        /// <summary>
        /// The async lifecycle calls return a bare Task, matching the void sync forms.
        /// </summary>
        System.Threading.Tasks.Task ExitApplicationAsync(System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<ApiResponse<Object>> ExitApplicationWithHttpInfoAsync(System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task InitializeServicesAsync(ServiceSettings? serviceSettings = default, System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<ApiResponse<Object>> InitializeServicesWithHttpInfoAsync(ServiceSettings? serviceSettings = default, System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task ShutdownServicesAsync(System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<ApiResponse<Object>> ShutdownServicesWithHttpInfoAsync(System.Threading.CancellationToken cancellationToken = default);
    }
}
