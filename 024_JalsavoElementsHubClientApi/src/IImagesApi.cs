/*
 * Declares the client contract for fetching a single image from a device source as a
 * FileParameter. Sync, async and ApiResponse-wrapping WithHttpInfo forms all sit in one interface.
 */
#nullable enable

using System;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Jalsavo.ElementsHub.Client.Client;
using Jalsavo.ElementsHub.Client.Model;

namespace Jalsavo.ElementsHub.Client.Api
{
    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    public interface IImagesApi : IApiAccessor
    {
        /// <summary>
        /// The exposure time in milliseconds is a nullable double that defaults to null, so callers
        /// may omit it.
        /// </summary>
        FileParameter GetImage(string deviceId, string sourceKey, double? exposureTimeMilliseconds = default(double?));

        ApiResponse<FileParameter> GetImageWithHttpInfo(string deviceId, string sourceKey, double? exposureTimeMilliseconds = default(double?));

        /// <summary>
        /// Async form. To pass a token without an exposure time, name the argument.
        /// </summary>
        System.Threading.Tasks.Task<FileParameter> GetImageAsync(string deviceId, string sourceKey, double? exposureTimeMilliseconds = default(double?), System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken));

        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<FileParameter>> GetImageWithHttpInfoAsync(string deviceId, string sourceKey, double? exposureTimeMilliseconds = default(double?), System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken));
    }
}
