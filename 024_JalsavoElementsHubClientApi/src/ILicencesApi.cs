/*
 * Declares the client contract for licence sources: list them, register one, or unregister one.
 * Sync and async calls sit in one interface, each with a WithHttpInfo form that returns
 * ApiResponse. Async calls take an optional CancellationToken.
 */
using System;
using System.Collections.Generic;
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
    public interface ILicencesApi : IApiAccessor
    {
        List<LicenceSource> GetSources();

        ApiResponse<List<LicenceSource>> GetSourcesWithHttpInfo();

        /// <summary>
        /// The request is nullable and optional, and a LicenceSource is returned.
        /// </summary>
        LicenceSource RegisterSource(RegisterLicenceSourceRequest? registerLicenceSourceRequest = default);

        ApiResponse<LicenceSource> RegisterSourceWithHttpInfo(RegisterLicenceSourceRequest? registerLicenceSourceRequest = default);

        /// <summary>
        /// Unregistering takes the same RegisterLicenceSourceRequest type as registering and
        /// returns nothing. UnregisterSourceWithHttpInfo exposes the response as an ApiResponse of
        /// Object.
        /// </summary>
        void UnregisterSource(RegisterLicenceSourceRequest? registerLicenceSourceRequest = default);

        ApiResponse<Object> UnregisterSourceWithHttpInfo(RegisterLicenceSourceRequest? registerLicenceSourceRequest = default);

        /// <summary>
        /// Async listing of sources; the token defaults to none.
        /// </summary>
        System.Threading.Tasks.Task<List<LicenceSource>> GetSourcesAsync(System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<ApiResponse<List<LicenceSource>>> GetSourcesWithHttpInfoAsync(System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<LicenceSource> RegisterSourceAsync(RegisterLicenceSourceRequest? registerLicenceSourceRequest = default, System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<ApiResponse<LicenceSource>> RegisterSourceWithHttpInfoAsync(RegisterLicenceSourceRequest? registerLicenceSourceRequest = default, System.Threading.CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns a bare Task, matching the void sync UnregisterSource.
        /// </summary>
        System.Threading.Tasks.Task UnregisterSourceAsync(RegisterLicenceSourceRequest? registerLicenceSourceRequest = default, System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<ApiResponse<Object>> UnregisterSourceWithHttpInfoAsync(RegisterLicenceSourceRequest? registerLicenceSourceRequest = default, System.Threading.CancellationToken cancellationToken = default);
    }
}
