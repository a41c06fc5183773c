/*
 * Declares the client contract for image streams, addressed by a device id and, except when
 * listing active streams, a source key. It covers configuring, starting and stopping a stream,
 * listing a device's active streams, fetching a snapshot or overlay, and streaming images. Every
 * operation has a plain form and a WithHttpInfo form returning ApiResponse, mirrored
 * asynchronously with an optional CancellationToken. IImageStreamsApi combines the sync and async
 * sets.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Jalsavo.ElementsHub.Client.Client;
using Jalsavo.ElementsHub.Client.Model;

namespace Jalsavo.ElementsHub.Client.Api
{
    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    public interface IImageStreamsApiSync : IApiAccessor
    {
        /// <summary>
        /// The request body is optional and defaults to null. The resulting stream state comes back
        /// as an ImageStreamResponse.
        /// </summary>
        ImageStreamResponse ConfigureStream(string deviceId, string sourceKey, ConfigureImageStreamRequest configureImageStreamRequest = null);

        ApiResponse<ImageStreamResponse> ConfigureStreamWithHttpInfo(string deviceId, string sourceKey, ConfigureImageStreamRequest configureImageStreamRequest = null);

        /// <summary>
        /// Takes only the device id and returns that device's active streams as a list of
        /// ImageStreamResponse.
        /// </summary>
        List<ImageStreamResponse> GetActiveStreams(string deviceId);

        ApiResponse<List<ImageStreamResponse>> GetActiveStreamsWithHttpInfo(string deviceId);

        /// <summary>
        /// Returns nothing. The only response visible to the caller is through
        /// GetOverlayWithHttpInfo, whose data is typed as object.
        /// </summary>
        void GetOverlay(string deviceId, string sourceKey);

        ApiResponse<object> GetOverlayWithHttpInfo(string deviceId, string sourceKey);

        /// <summary>
        /// The snapshot comes back as a FileParameter, not as a decoded image model.
        /// </summary>
        FileParameter GetSnapshot(string deviceId, string sourceKey);

        ApiResponse<FileParameter> GetSnapshotWithHttpInfo(string deviceId, string sourceKey);

        /// <summary>
        /// Same shape as ConfigureStream: an optional request defaulting to null, with an
        /// ImageStreamResponse as the result.
        /// </summary>
        ImageStreamResponse StartStream(string deviceId, string sourceKey, StartImageStreamRequest startImageStreamRequest = null);

        ApiResponse<ImageStreamResponse> StartStreamWithHttpInfo(string deviceId, string sourceKey, StartImageStreamRequest startImageStreamRequest = null);

        /// <summary>
        /// Reports the outcome only as a bool.
        /// </summary>
        bool StopStream(string deviceId, string sourceKey);

        ApiResponse<bool> StopStreamWithHttpInfo(string deviceId, string sourceKey);

        /// <summary>
        /// Like GetOverlay, this returns nothing. StreamImagesWithHttpInfo exposes the response as
        /// an ApiResponse of object.
        /// </summary>
        void StreamImages(string deviceId, string sourceKey);

        ApiResponse<object> StreamImagesWithHttpInfo(string deviceId, string sourceKey);
    }

    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    public interface IImageStreamsApiAsync : IApiAccessor
    {
        /// <summary>
        /// Async forms accept the same optional request plus a CancellationToken that defaults to
        /// none.
        /// </summary>
        System.Threading.Tasks.Task<ImageStreamResponse> ConfigureStreamAsync(string deviceId, string sourceKey, ConfigureImageStreamRequest configureImageStreamRequest = null, System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<ApiResponse<ImageStreamResponse>> ConfigureStreamWithHttpInfoAsync(string deviceId, string sourceKey, ConfigureImageStreamRequest configureImageStreamRequest = null, System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<List<ImageStreamResponse>> GetActiveStreamsAsync(string deviceId, System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<ApiResponse<List<ImageStreamResponse>>> GetActiveStreamsWithHttpInfoAsync(string deviceId, System.Threading.CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns a bare Task with no result, matching the void sync GetOverlay.
        /// </summary>
        System.Threading.Tasks.Task GetOverlayAsync(string deviceId, string sourceKey, System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<ApiResponse<object>> GetOverlayWithHttpInfoAsync(string deviceId, string sourceKey, System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<FileParameter> GetSnapshotAsync(string deviceId, string sourceKey, System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<ApiResponse<FileParameter>> GetSnapshotWithHttpInfoAsync(string deviceId, string sourceKey, System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<ImageStreamResponse> StartStreamAsync(string deviceId, string sourceKey, StartImageStreamRequest startImageStreamRequest = null, System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<ApiResponse<ImageStreamResponse>> StartStreamWithHttpInfoAsync(string deviceId, string sourceKey, StartImageStreamRequest startImageStreamRequest = null, System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<bool> StopStreamAsync(string deviceId, string sourceKey, System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<ApiResponse<bool>> StopStreamWithHttpInfoAsync(string deviceId, string sourceKey, System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task StreamImagesAsync(string deviceId, string sourceKey, System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<ApiResponse<object>> StreamImagesWithHttpInfoAsync(string deviceId, string sourceKey, System.Threading.CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    public interface IImageStreamsApi : IImageStreamsApiSync, IImageStreamsApiAsync
    {
    }
}
