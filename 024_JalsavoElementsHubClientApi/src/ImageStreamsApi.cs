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
    public class ImageStreamsApi : IDisposable, IImageStreamsApi, IImageStreamsApiSync, IApiAccessor, IImageStreamsApiAsync
    {
        /// <summary>
        /// The default factory returns null, so no exception is raised from a response. Every
        /// constructor replaces it with Configuration.DefaultExceptionFactory.
        /// </summary>
        private ExceptionFactory _exceptionFactory = (name, response) => null;

        /// <summary>
        /// Initializes a new instance of the <see cref="ImageStreamsApi"/> class
        /// using Configuration.Default.BasePath for the base path.
        ///
        /// </summary>
        /// <returns></returns>
        public ImageStreamsApi() : this((string)null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ImageStreamsApi"/> class
        /// using the default basePath.
        /// </summary>
        /// <param name="basePath">The base path</param>
        /// <returns></returns>
        public ImageStreamsApi(string basePath)
        {
            // The global settings are merged with a configuration that carries only the given base
            // path. A null basePath, as passed by the parameterless constructor, leaves the base
            // path to whatever the merge produces from GlobalConfiguration.Instance.
            this.Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(
                GlobalConfiguration.Instance,
                new Configuration { BasePath = basePath }
            );

            // This instance creates the ApiClient, so it owns it and releases it in Dispose.
            this.ApiClient = new ApiClient(this.Configuration.BasePath);
            // One ApiClient object serves as both the synchronous and the asynchronous client, so
            // both call styles share the same transport and base path.
            this.Client = this.ApiClient;
            this.AsynchronousClient = this.ApiClient;
            // This replaces the field initializer's null-returning factory, so failed responses
            // raise exceptions by default.
            this.ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ImageStreamsApi"/> class
        /// using a Configuration object.
        /// </summary>
        /// <param name="configuration">An instance of Configuration</param>
        /// <returns></returns>
        public ImageStreamsApi(Configuration configuration)
        {
            // The check happens before merging, because a null configuration cannot be merged with
            // the global one.
            if (configuration == null) throw new ArgumentNullException("configuration");

            // The caller's configuration is layered over GlobalConfiguration.Instance. The merged
            // result is stored, not the object that was passed in.
            this.Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(
                GlobalConfiguration.Instance,
                configuration
            );

            // The base path comes from the merged configuration, so a path missing from the
            // caller's configuration can still come from the global one.
            this.ApiClient = new ApiClient(this.Configuration.BasePath);
            this.Client = this.ApiClient;
            this.AsynchronousClient = this.ApiClient;
            this.ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ImageStreamsApi"/> class
        /// </summary>
        /// <returns></returns>
        public ImageStreamsApi(HttpClient client, HttpClientHandler handler = null) : this(client, (string)null, handler)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="ImageStreamsApi"/> class
        /// using basePath
        /// </summary>
        /// <returns></returns>
        public ImageStreamsApi(HttpClient client, string basePath, HttpClientHandler handler = null)
        {
            // The caller's HttpClient is required here, because the ApiClient is built around it
            // rather than creating its own.
            if (client == null) throw new ArgumentNullException("client");

            this.Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(
                GlobalConfiguration.Instance,
                new Configuration { BasePath = basePath }
            );

            // The supplied HttpClient and the optional handler are passed to the ApiClient.
            // Disposing this API still disposes that ApiClient.
            this.ApiClient = new ApiClient(client, this.Configuration.BasePath, handler);
            this.Client = this.ApiClient;
            this.AsynchronousClient = this.ApiClient;
            this.ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ImageStreamsApi"/> class
        /// using a Configuration object and HttpClient.
        ///
        /// </summary>
        /// <param name="client"></param>
        /// <param name="configuration">An optional instance of IReadableConfiguration.</param>
        /// <param name="handler">An optional instance of HttpClientHandler that is used by HttpClient</param>
        /// <returns></returns>
        public ImageStreamsApi(HttpClient client, Configuration configuration, HttpClientHandler handler = null)
        {
            // Both arguments are checked before any work is done, so a null value fails with the
            // name of the missing argument.
            if (configuration == null) throw new ArgumentNullException("configuration");
            if (client == null) throw new ArgumentNullException("client");

            this.Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(
                GlobalConfiguration.Instance,
                configuration
            );

            // Only the base path is taken from the merged configuration. The HttpClient and
            // handler are used as they were given.
            this.ApiClient = new ApiClient(client, this.Configuration.BasePath, handler);
            this.Client = this.ApiClient;
            this.AsynchronousClient = this.ApiClient;
            this.ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Provides all logic for constructing a new ImageStreamsApi.
        /// </summary>
        /// <param name="client">An instance of ISynchronousClient.</param>
        /// <param name="asyncClient">An instance of IAsynchronousClient.</param>
        /// <param name="configuration">An instance of IReadableConfiguration.</param>
        /// <returns></returns>
        public ImageStreamsApi(
            ISynchronousClient client,
            IAsynchronousClient asyncClient,
            IReadableConfiguration configuration
            )
        {
            // All three collaborators are injected and are not merged with the global
            // configuration. The configuration is used exactly as given.
            if (client == null) throw new ArgumentNullException("client");
            if (asyncClient == null) throw new ArgumentNullException("asyncClient");
            if (configuration == null) throw new ArgumentNullException("configuration");

            // ApiClient is left null here, so Dispose releases nothing. The caller keeps ownership
            // of the injected clients.
            this.Client = client;
            this.AsynchronousClient = asyncClient;
            this.Configuration = configuration;
            // Even with injected clients, failed responses are turned into exceptions by the
            // default factory unless it is replaced later.
            this.ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Disposes resources if they were created by us
        /// </summary>
        public void Dispose()
        {
            // The null-conditional call covers the injected-client constructor, which never sets
            // ApiClient. Only a client this class created, or one assigned later, is disposed.
            this.ApiClient?.Dispose();
        }

        /// <summary>
        /// Holds the ApiClient if created
        /// </summary>
        public ApiClient ApiClient { get; set; } = null;
        /// <summary>
        /// The client for accessing this underlying API asynchronously.
        /// </summary>
        public IAsynchronousClient AsynchronousClient { get; set; }

        /// <summary>
        /// The client for accessing this underlying API synchronously.
        /// </summary>
        public ISynchronousClient Client { get; set; }

        /// <summary>
        /// Gets the base path of the API client.
        /// </summary>
        /// <value>The base path</value>
        public String GetBasePath()
        {
            // This reads from the merged or injected configuration, not from the ApiClient, so
            // reassigning Configuration changes the value reported here.
            return this.Configuration.BasePath;
        }

        /// <summary>
        /// Gets or sets the configuration object
        /// </summary>
        /// <value>An instance of the Configuration</value>
        public IReadableConfiguration Configuration { get; set; }

        /// <summary>
        /// Provides a factory method hook for the creation of exceptions.
        /// </summary>
        public Jalsavo.ElementsHub.Client.Client.ExceptionFactory ExceptionFactory
        {
            get
            {
                // A multicast delegate could only hand back the last handler's exception, so
                // combined factories are rejected. This check runs on every read, and each API
                // call reads the property.
                if (_exceptionFactory != null && _exceptionFactory.GetInvocationList().Length > 1)
                {
                    // The throw happens when the property is read, not when it is set, so a bad
                    // assignment surfaces on the next API call.
                    throw new InvalidOperationException("Multicast delegate for ExceptionFactory is unsupported.");
                }
                return _exceptionFactory;
            }
            // Assigning null turns off exception creation entirely. Every call then returns the
            // raw response whatever its status.
            set { _exceptionFactory = value; }
        }

        /// <summary>
        /// Configure Image Stream Configures the image stream for a device.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId"></param>
        /// <param name="sourceKey"></param>
        /// <param name="configureImageStreamRequest"> (optional)</param>
        /// <returns>ImageStreamResponse</returns>
        public ImageStreamResponse ConfigureStream(string deviceId, string sourceKey, ConfigureImageStreamRequest configureImageStreamRequest = null)
        {
            // Only Data is returned. The status code and headers are dropped, so callers who need
            // them must use the WithHttpInfo form.
            ApiResponse<ImageStreamResponse> localVarResponse = ConfigureStreamWithHttpInfo(deviceId, sourceKey, configureImageStreamRequest);
            return localVarResponse.Data;
        }

        /// <summary>
        /// Configure Image Stream Configures the image stream for a device.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId"></param>
        /// <param name="sourceKey"></param>
        /// <param name="configureImageStreamRequest"> (optional)</param>
        /// <returns>ApiResponse of ImageStreamResponse</returns>
        public ApiResponse<ImageStreamResponse> ConfigureStreamWithHttpInfo(string deviceId, string sourceKey, ConfigureImageStreamRequest configureImageStreamRequest = null)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new ApiException(400, "Missing required parameter 'deviceId' when calling ImageStreamsApi->ConfigureStream");
            // verify the required parameter 'sourceKey' is set
            if (sourceKey == null)
                throw new ApiException(400, "Missing required parameter 'sourceKey' when calling ImageStreamsApi->ConfigureStream");

            // A fresh options object is built for each call, so headers and parameters never carry
            // over between requests.
            RequestOptions requestOptions = new RequestOptions();

            // The body is JSON, so several JSON media types are offered. SelectHeaderContentType
            // picks the one sent as Content-Type.
            string[] _contentTypes = new string[] {
                "application/json",
                "text/json",
                "application/*+json"
            };
            string[] _accepts = new string[] {
                "application/json"
            };

            // A header is added only when selection yields a value, so an empty candidate list
            // sends no Content-Type.
            var localVarContentType = ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarContentType != null) requestOptions.HeaderParameters.Add("Content-Type", localVarContentType);

            var localVarAccept = ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null) requestOptions.HeaderParameters.Add("Accept", localVarAccept);

            // Set Path Params.
            requestOptions.PathParameters.Add("deviceId", ClientUtils.ParameterToString(deviceId)); // path parameter
            // The keys must match the {deviceId} and {sourceKey} placeholders in the request path,
            // or those placeholders are not filled in.
            requestOptions.PathParameters.Add("sourceKey", ClientUtils.ParameterToString(sourceKey)); // path parameter

            // The request body is optional. A null value is passed through as-is.
            requestOptions.Data = configureImageStreamRequest;

            // make the HTTP request
            var localVarResponse = this.Client.Post<ImageStreamResponse>("/v1/devices/{deviceId}/image-streams/{sourceKey}/configure", requestOptions, this.Configuration);
            // The factory sees every response, successful or not. A null result means the response
            // is returned unchanged, and any exception it returns is thrown in place of the
            // response.
            if (ExceptionFactory != null)
            {
                // The operation name is passed so the created exception can say which call failed.
                Exception _exception = ExceptionFactory("ConfigureStream", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Configure Image Stream Configures the image stream for a device.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId"></param>
        /// <param name="sourceKey"></param>
        /// <param name="configureImageStreamRequest"> (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ImageStreamResponse</returns>
        public async System.Threading.Tasks.Task<ImageStreamResponse> ConfigureStreamAsync(string deviceId, string sourceKey, ConfigureImageStreamRequest configureImageStreamRequest = null, System.Threading.CancellationToken cancellationToken = default)
        {
            // ConfigureAwait(false) avoids resuming on the caller's synchronization context. This
            // lets library code be awaited from UI or blocking callers without deadlocking.
            ApiResponse<ImageStreamResponse> localVarResponse = await ConfigureStreamWithHttpInfoAsync(deviceId, sourceKey, configureImageStreamRequest, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <summary>
        /// Configure Image Stream Configures the image stream for a device.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId"></param>
        /// <param name="sourceKey"></param>
        /// <param name="configureImageStreamRequest"> (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (ImageStreamResponse)</returns>
        public async System.Threading.Tasks.Task<ApiResponse<ImageStreamResponse>> ConfigureStreamWithHttpInfoAsync(string deviceId, string sourceKey, ConfigureImageStreamRequest configureImageStreamRequest = null, System.Threading.CancellationToken cancellationToken = default)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new ApiException(400, "Missing required parameter 'deviceId' when calling ImageStreamsApi->ConfigureStream");
            // verify the required parameter 'sourceKey' is set
            if (sourceKey == null)
                throw new ApiException(400, "Missing required parameter 'sourceKey' when calling ImageStreamsApi->ConfigureStream");

            // The async form repeats the sync request setup exactly. A change to headers, path or
            // body in one form must be mirrored in the other.
            RequestOptions requestOptions = new RequestOptions();

            string[] _contentTypes = new string[] {
                "application/json",
                "text/json",
                "application/*+json"
            };
            string[] _accepts = new string[] {
                "application/json"
            };

            var localVarContentType = ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarContentType != null) requestOptions.HeaderParameters.Add("Content-Type", localVarContentType);

            var localVarAccept = ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null) requestOptions.HeaderParameters.Add("Accept", localVarAccept);

            // Set Path Params.
            requestOptions.PathParameters.Add("deviceId", ClientUtils.ParameterToString(deviceId)); // path parameter
            requestOptions.PathParameters.Add("sourceKey", ClientUtils.ParameterToString(sourceKey)); // path parameter

            requestOptions.Data = configureImageStreamRequest;

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.PostAsync<ImageStreamResponse>("/v1/devices/{deviceId}/image-streams/{sourceKey}/configure", requestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            // This applies the same factory rule as the sync path. The cancellation token covers
            // only the HTTP call, not this check.
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("ConfigureStream", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Get Active Streams Gets all active image streams for a device.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId"></param>
        /// <returns>List<ImageStreamResponse></returns>
        public List<ImageStreamResponse> GetActiveStreams(string deviceId)
        {
            // The returned list is whatever was deserialized from the response body. No empty list
            // is substituted here.
            ApiResponse<List<ImageStreamResponse>> localVarResponse = GetActiveStreamsWithHttpInfo(deviceId);
            return localVarResponse.Data;
        }

        /// <summary>
        /// Get Active Streams Gets all active image streams for a device.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId"></param>
        /// <returns>ApiResponse of List<ImageStreamResponse></returns>
        public ApiResponse<List<ImageStreamResponse>> GetActiveStreamsWithHttpInfo(string deviceId)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new ApiException(400, "Missing required parameter 'deviceId' when calling ImageStreamsApi->GetActiveStreams");

            RequestOptions requestOptions = new RequestOptions();

            // The GET sends no body, so no content types are listed and no Content-Type header is
            // added.
            string[] _contentTypes = new string[] {
            };
            string[] _accepts = new string[] {
                "application/json"
            };

            var localVarContentType = ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarContentType != null) requestOptions.HeaderParameters.Add("Content-Type", localVarContentType);

            var localVarAccept = ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null) requestOptions.HeaderParameters.Add("Accept", localVarAccept);

            // Set Path Params.
            requestOptions.PathParameters.Add("deviceId", ClientUtils.ParameterToString(deviceId)); // path parameter

            // make the HTTP request
            var localVarResponse = this.Client.Get<List<ImageStreamResponse>>("/v1/devices/{deviceId}/image-streams", requestOptions, this.Configuration);
            // This uses the same exception rule as the other operations, under the name
            // "GetActiveStreams".
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("GetActiveStreams", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Get Active Streams Gets all active image streams for a device.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId"></param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of List<ImageStreamResponse></returns>
        public async System.Threading.Tasks.Task<List<ImageStreamResponse>> GetActiveStreamsAsync(string deviceId, System.Threading.CancellationToken cancellationToken = default)
        {
            // Only the list is returned. Use GetActiveStreamsWithHttpInfoAsync to inspect the
            // status code.
            ApiResponse<List<ImageStreamResponse>> localVarResponse = await GetActiveStreamsWithHttpInfoAsync(deviceId, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <summary>
        /// Get Active Streams Gets all active image streams for a device.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId"></param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (List<ImageStreamResponse>)</returns>
        public async System.Threading.Tasks.Task<ApiResponse<List<ImageStreamResponse>>> GetActiveStreamsWithHttpInfoAsync(string deviceId, System.Threading.CancellationToken cancellationToken = default)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new ApiException(400, "Missing required parameter 'deviceId' when calling ImageStreamsApi->GetActiveStreams");

            // No body is sent, so there is no content type, and JSON is the only accepted response
            // type.
            RequestOptions requestOptions = new RequestOptions();

            string[] _contentTypes = new string[] {
            };
            string[] _accepts = new string[] {
                "application/json"
            };

            var localVarContentType = ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarContentType != null) requestOptions.HeaderParameters.Add("Content-Type", localVarContentType);

            var localVarAccept = ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null) requestOptions.HeaderParameters.Add("Accept", localVarAccept);

            // Set Path Params.
            requestOptions.PathParameters.Add("deviceId", ClientUtils.ParameterToString(deviceId)); // path parameter

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.GetAsync<List<ImageStreamResponse>>("/v1/devices/{deviceId}/image-streams", requestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("GetActiveStreams", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Get Overlay The overlay response only differ from snapshot, default mode, in that they will contain an ROI overlay.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId"></param>
        /// <param name="sourceKey"></param>
        /// <returns></returns>
        public void GetOverlay(string deviceId, string sourceKey)
        {
            // The response is fetched and checked but its content is discarded. This call is
            // useful only for its side effects and for raising errors.
            GetOverlayWithHttpInfo(deviceId, sourceKey);
        }

        /// <summary>
        /// Get Overlay The overlay response only differ from snapshot, default mode, in that they will contain an ROI overlay.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId"></param>
        /// <param name="sourceKey"></param>
        /// <returns>ApiResponse of Object(void)</returns>
        public ApiResponse<object> GetOverlayWithHttpInfo(string deviceId, string sourceKey)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new ApiException(400, "Missing required parameter 'deviceId' when calling ImageStreamsApi->GetOverlay");
            // verify the required parameter 'sourceKey' is set
            if (sourceKey == null)
                throw new ApiException(400, "Missing required parameter 'sourceKey' when calling ImageStreamsApi->GetOverlay");

            // The response is deserialized as a plain object, because no typed model is used for
            // the overlay result.
            RequestOptions requestOptions = new RequestOptions();

            string[] _contentTypes = new string[] {
            };
            string[] _accepts = new string[] {
                "application/json"
            };

            var localVarContentType = ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarContentType != null) requestOptions.HeaderParameters.Add("Content-Type", localVarContentType);

            var localVarAccept = ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null) requestOptions.HeaderParameters.Add("Accept", localVarAccept);

            // Set Path Params.
            requestOptions.PathParameters.Add("deviceId", ClientUtils.ParameterToString(deviceId)); // path parameter
            requestOptions.PathParameters.Add("sourceKey", ClientUtils.ParameterToString(sourceKey)); // path parameter

            // make the HTTP request
            var localVarResponse = this.Client.Get<Object>("/v1/devices/{deviceId}/image-streams/{sourceKey}/overlay", requestOptions, this.Configuration);
            // A failed overlay request surfaces only through this factory, since the void wrapper
            // returns nothing.
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("GetOverlay", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Get Overlay The overlay response only differ from snapshot, default mode, in that they will contain an ROI overlay.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId"></param>
        /// <param name="sourceKey"></param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of void</returns>
        public async System.Threading.Tasks.Task GetOverlayAsync(string deviceId, string sourceKey, System.Threading.CancellationToken cancellationToken = default)
        {
            // The body from the WithHttpInfo call is awaited and then dropped.
            await GetOverlayWithHttpInfoAsync(deviceId, sourceKey, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Get Overlay The overlay response only differ from snapshot, default mode, in that they will contain an ROI overlay.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId"></param>
        /// <param name="sourceKey"></param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse</returns>
        public async System.Threading.Tasks.Task<ApiResponse<object>> GetOverlayWithHttpInfoAsync(string deviceId, string sourceKey, System.Threading.CancellationToken cancellationToken = default)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new ApiException(400, "Missing required parameter 'deviceId' when calling ImageStreamsApi->GetOverlay");
            // verify the required parameter 'sourceKey' is set
            if (sourceKey == null)
                throw new ApiException(400, "Missing required parameter 'sourceKey' when calling ImageStreamsApi->GetOverlay");

            RequestOptions requestOptions = new RequestOptions();

            string[] _contentTypes = new string[] {
            };
            string[] _accepts = new string[] {
                "application/json"
            };

            var localVarContentType = ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarContentType != null) requestOptions.HeaderParameters.Add("Content-Type", localVarContentType);

            var localVarAccept = ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null) requestOptions.HeaderParameters.Add("Accept", localVarAccept);

            // Set Path Params.
            requestOptions.PathParameters.Add("deviceId", ClientUtils.ParameterToString(deviceId)); // path parameter
            requestOptions.PathParameters.Add("sourceKey", ClientUtils.ParameterToString(sourceKey)); // path parameter

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.GetAsync<Object>("/v1/devices/{deviceId}/image-streams/{sourceKey}/overlay", requestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("GetOverlay", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Get Snapshot Called to send an image capture request to the device. With no arguments it will use current settings and return a pixel buffer.  URL parameters can be used to set up required image capture settings.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId"></param>
        /// <param name="sourceKey"></param>
        /// <returns>FileParameter</returns>
        public FileParameter GetSnapshot(string deviceId, string sourceKey)
        {
            // The response is mapped to FileParameter, because the body may be image bytes rather
            // than JSON.
            ApiResponse<FileParameter> localVarResponse = GetSnapshotWithHttpInfo(deviceId, sourceKey);
            return localVarResponse.Data;
        }

        /// <summary>
        /// Get Snapshot Called to send an image capture request to the device. With no arguments it will use current settings and return a pixel buffer.  URL parameters can be used to set up required image capture settings.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId"></param>
        /// <param name="sourceKey"></param>
        /// <returns>ApiResponse of FileParameter</returns>
        public ApiResponse<FileParameter> GetSnapshotWithHttpInfo(string deviceId, string sourceKey)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new ApiException(400, "Missing required parameter 'deviceId' when calling ImageStreamsApi->GetSnapshot");
            // verify the required parameter 'sourceKey' is set
            if (sourceKey == null)
                throw new ApiException(400, "Missing required parameter 'sourceKey' when calling ImageStreamsApi->GetSnapshot");

            RequestOptions requestOptions = new RequestOptions();

            string[] _contentTypes = new string[] {
            };
            // JSON is listed alongside raw and image types. SelectHeaderAccept decides which
            // Accept header is actually sent from this list.
            string[] _accepts = new string[] {
                "application/json",
                "application/octet-stream",
                "image/png",
                "image/jpeg",
                "image/bmp"
            };

            var localVarContentType = ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarContentType != null) requestOptions.HeaderParameters.Add("Content-Type", localVarContentType);

            var localVarAccept = ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null) requestOptions.HeaderParameters.Add("Accept", localVarAccept);

            // Set Path Params.
            requestOptions.PathParameters.Add("deviceId", ClientUtils.ParameterToString(deviceId)); // path parameter
            requestOptions.PathParameters.Add("sourceKey", ClientUtils.ParameterToString(sourceKey)); // path parameter

            // make the HTTP request
            var localVarResponse = this.Client.Get<FileParameter>("/v1/devices/{deviceId}/image-streams/{sourceKey}/snapshot", requestOptions, this.Configuration);
            // This uses the same factory rule, under the name "GetSnapshot".
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("GetSnapshot", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Get Snapshot Called to send an image capture request to the device. With no arguments it will use current settings and return a pixel buffer.  URL parameters can be used to set up required image capture settings.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId"></param>
        /// <param name="sourceKey"></param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of FileParameter</returns>
        public async System.Threading.Tasks.Task<FileParameter> GetSnapshotAsync(string deviceId, string sourceKey, System.Threading.CancellationToken cancellationToken = default)
        {
            ApiResponse<FileParameter> localVarResponse = await GetSnapshotWithHttpInfoAsync(deviceId, sourceKey, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <summary>
        /// Get Snapshot Called to send an image capture request to the device. With no arguments it will use current settings and return a pixel buffer.  URL parameters can be used to set up required image capture settings.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId"></param>
        /// <param name="sourceKey"></param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (FileParameter)</returns>
        public async System.Threading.Tasks.Task<ApiResponse<FileParameter>> GetSnapshotWithHttpInfoAsync(string deviceId, string sourceKey, System.Threading.CancellationToken cancellationToken = default)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new ApiException(400, "Missing required parameter 'deviceId' when calling ImageStreamsApi->GetSnapshot");
            // verify the required parameter 'sourceKey' is set
            if (sourceKey == null)
                throw new ApiException(400, "Missing required parameter 'sourceKey' when calling ImageStreamsApi->GetSnapshot");

            RequestOptions requestOptions = new RequestOptions();

            string[] _contentTypes = new string[] {
            };
            // Keep this list identical to the sync snapshot accept list, so both forms negotiate
            // the same format.
            string[] _accepts = new string[] {
                "application/json",
                "application/octet-stream",
                "image/png",
                "image/jpeg",
                "image/bmp"
            };

            var localVarContentType = ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarContentType != null) requestOptions.HeaderParameters.Add("Content-Type", localVarContentType);

            var localVarAccept = ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null) requestOptions.HeaderParameters.Add("Accept", localVarAccept);

            // Set Path Params.
            requestOptions.PathParameters.Add("deviceId", ClientUtils.ParameterToString(deviceId)); // path parameter
            requestOptions.PathParameters.Add("sourceKey", ClientUtils.ParameterToString(sourceKey)); // path parameter

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.GetAsync<FileParameter>("/v1/devices/{deviceId}/image-streams/{sourceKey}/snapshot", requestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("GetSnapshot", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Start Image Stream Starts an image stream for a device.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId"></param>
        /// <param name="sourceKey"></param>
        /// <param name="startImageStreamRequest"> (optional)</param>
        /// <returns>ImageStreamResponse</returns>
        public ImageStreamResponse StartStream(string deviceId, string sourceKey, StartImageStreamRequest startImageStreamRequest = null)
        {
            // The start body is optional. The returned stream description comes from the response
            // Data.
            ApiResponse<ImageStreamResponse> localVarResponse = StartStreamWithHttpInfo(deviceId, sourceKey, startImageStreamRequest);
            return localVarResponse.Data;
        }

        /// <summary>
        /// Start Image Stream Starts an image stream for a device.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId"></param>
        /// <param name="sourceKey"></param>
        /// <param name="startImageStreamRequest"> (optional)</param>
        /// <returns>ApiResponse of ImageStreamResponse</returns>
        public ApiResponse<ImageStreamResponse> StartStreamWithHttpInfo(string deviceId, string sourceKey, StartImageStreamRequest startImageStreamRequest = null)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new ApiException(400, "Missing required parameter 'deviceId' when calling ImageStreamsApi->StartStream");
            // verify the required parameter 'sourceKey' is set
            if (sourceKey == null)
                throw new ApiException(400, "Missing required parameter 'sourceKey' when calling ImageStreamsApi->StartStream");

            RequestOptions requestOptions = new RequestOptions();

            // As with configure, the optional request is sent as a JSON body.
            string[] _contentTypes = new string[] {
                "application/json",
                "text/json",
                "application/*+json"
            };
            string[] _accepts = new string[] {
                "application/json"
            };

            var localVarContentType = ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarContentType != null) requestOptions.HeaderParameters.Add("Content-Type", localVarContentType);

            var localVarAccept = ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null) requestOptions.HeaderParameters.Add("Accept", localVarAccept);

            // Set Path Params.
            requestOptions.PathParameters.Add("deviceId", ClientUtils.ParameterToString(deviceId)); // path parameter
            requestOptions.PathParameters.Add("sourceKey", ClientUtils.ParameterToString(sourceKey)); // path parameter

            // A null value here starts the stream with no request body.
            requestOptions.Data = startImageStreamRequest;

            // make the HTTP request
            var localVarResponse = this.Client.Post<ImageStreamResponse>("/v1/devices/{deviceId}/image-streams/{sourceKey}/start", requestOptions, this.Configuration);
            // This uses the same factory rule, under the name "StartStream".
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("StartStream", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Start Image Stream Starts an image stream for a device.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId"></param>
        /// <param name="sourceKey"></param>
        /// <param name="startImageStreamRequest"> (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ImageStreamResponse</returns>
        public async System.Threading.Tasks.Task<ImageStreamResponse> StartStreamAsync(string deviceId, string sourceKey, StartImageStreamRequest startImageStreamRequest = null, System.Threading.CancellationToken cancellationToken = default)
        {
            ApiResponse<ImageStreamResponse> localVarResponse = await StartStreamWithHttpInfoAsync(deviceId, sourceKey, startImageStreamRequest, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <summary>
        /// Start Image Stream Starts an image stream for a device.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId"></param>
        /// <param name="sourceKey"></param>
        /// <param name="startImageStreamRequest"> (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (ImageStreamResponse)</returns>
        public async System.Threading.Tasks.Task<ApiResponse<ImageStreamResponse>> StartStreamWithHttpInfoAsync(string deviceId, string sourceKey, StartImageStreamRequest startImageStreamRequest = null, System.Threading.CancellationToken cancellationToken = default)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new ApiException(400, "Missing required parameter 'deviceId' when calling ImageStreamsApi->StartStream");
            // verify the required parameter 'sourceKey' is set
            if (sourceKey == null)
                throw new ApiException(400, "Missing required parameter 'sourceKey' when calling ImageStreamsApi->StartStream");

            RequestOptions requestOptions = new RequestOptions();

            string[] _contentTypes = new string[] {
                "application/json",
                "text/json",
                "application/*+json"
            };
            string[] _accepts = new string[] {
                "application/json"
            };

            var localVarContentType = ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarContentType != null) requestOptions.HeaderParameters.Add("Content-Type", localVarContentType);

            var localVarAccept = ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null) requestOptions.HeaderParameters.Add("Accept", localVarAccept);

            // Set Path Params.
            requestOptions.PathParameters.Add("deviceId", ClientUtils.ParameterToString(deviceId)); // path parameter
            requestOptions.PathParameters.Add("sourceKey", ClientUtils.ParameterToString(sourceKey)); // path parameter

            // Keep this body assignment in step with the sync StartStreamWithHttpInfo.
            requestOptions.Data = startImageStreamRequest;

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.PostAsync<ImageStreamResponse>("/v1/devices/{deviceId}/image-streams/{sourceKey}/start", requestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("StartStream", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Stop Image Stream Stops the image stream for a device.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId"></param>
        /// <param name="sourceKey"></param>
        /// <returns>bool</returns>
        public bool StopStream(string deviceId, string sourceKey)
        {
            // The result is the bool taken from the DELETE response body. A false value comes back
            // without an exception unless the factory creates one.
            ApiResponse<bool> localVarResponse = StopStreamWithHttpInfo(deviceId, sourceKey);
            return localVarResponse.Data;
        }

        /// <summary>
        /// Stop Image Stream Stops the image stream for a device.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId"></param>
        /// <param name="sourceKey"></param>
        /// <returns>ApiResponse of Boolean</returns>
        public ApiResponse<bool> StopStreamWithHttpInfo(string deviceId, string sourceKey)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new ApiException(400, "Missing required parameter 'deviceId' when calling ImageStreamsApi->StopStream");
            // verify the required parameter 'sourceKey' is set
            if (sourceKey == null)
                throw new ApiException(400, "Missing required parameter 'sourceKey' when calling ImageStreamsApi->StopStream");

            RequestOptions requestOptions = new RequestOptions();

            string[] _contentTypes = new string[] {
            };
            // DELETE sends no body, and only a JSON boolean is expected back.
            string[] _accepts = new string[] {
                "application/json"
            };

            var localVarContentType = ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarContentType != null) requestOptions.HeaderParameters.Add("Content-Type", localVarContentType);

            var localVarAccept = ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null) requestOptions.HeaderParameters.Add("Accept", localVarAccept);

            // Set Path Params.
            requestOptions.PathParameters.Add("deviceId", ClientUtils.ParameterToString(deviceId)); // path parameter
            requestOptions.PathParameters.Add("sourceKey", ClientUtils.ParameterToString(sourceKey)); // path parameter

            // make the HTTP request
            var localVarResponse = this.Client.Delete<bool>("/v1/devices/{deviceId}/image-streams/{sourceKey}", requestOptions, this.Configuration);
            // This uses the same factory rule, under the name "StopStream".
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("StopStream", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Stop Image Stream Stops the image stream for a device.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId"></param>
        /// <param name="sourceKey"></param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of bool</returns>
        public async System.Threading.Tasks.Task<bool> StopStreamAsync(string deviceId, string sourceKey, System.Threading.CancellationToken cancellationToken = default)
        {
            // Only the bool is returned. The status code is available only through
            // StopStreamWithHttpInfoAsync.
            ApiResponse<bool> localVarResponse = await StopStreamWithHttpInfoAsync(deviceId, sourceKey, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <summary>
        /// Stop Image Stream Stops the image stream for a device.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId"></param>
        /// <param name="sourceKey"></param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (bool)</returns>
        public async System.Threading.Tasks.Task<ApiResponse<bool>> StopStreamWithHttpInfoAsync(string deviceId, string sourceKey, System.Threading.CancellationToken cancellationToken = default)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new ApiException(400, "Missing required parameter 'deviceId' when calling ImageStreamsApi->StopStream");
            // verify the required parameter 'sourceKey' is set
            if (sourceKey == null)
                throw new ApiException(400, "Missing required parameter 'sourceKey' when calling ImageStreamsApi->StopStream");

            RequestOptions requestOptions = new RequestOptions();

            string[] _contentTypes = new string[] {
            };
            string[] _accepts = new string[] {
                "application/json"
            };

            var localVarContentType = ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarContentType != null) requestOptions.HeaderParameters.Add("Content-Type", localVarContentType);

            var localVarAccept = ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null) requestOptions.HeaderParameters.Add("Accept", localVarAccept);

            // Set Path Params.
            requestOptions.PathParameters.Add("deviceId", ClientUtils.ParameterToString(deviceId)); // path parameter
            requestOptions.PathParameters.Add("sourceKey", ClientUtils.ParameterToString(sourceKey)); // path parameter

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.DeleteAsync<bool>("/v1/devices/{deviceId}/image-streams/{sourceKey}", requestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("StopStream", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Stream Relay Used when a device already has active images one can be stream down the relay using this web service interface.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId"></param>
        /// <param name="sourceKey"></param>
        /// <returns></returns>
        public void StreamImages(string deviceId, string sourceKey)
        {
            // The response is fetched and discarded, and nothing from the relay is returned to the
            // caller.
            StreamImagesWithHttpInfo(deviceId, sourceKey);
        }

        /// <summary>
        /// Stream Relay Used when a device already has active images one can be stream down the relay using this web service interface.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId"></param>
        /// <param name="sourceKey"></param>
        /// <returns>ApiResponse of Object(void)</returns>
        public ApiResponse<object> StreamImagesWithHttpInfo(string deviceId, string sourceKey)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new ApiException(400, "Missing required parameter 'deviceId' when calling ImageStreamsApi->StreamImages");
            // verify the required parameter 'sourceKey' is set
            if (sourceKey == null)
                throw new ApiException(400, "Missing required parameter 'sourceKey' when calling ImageStreamsApi->StreamImages");

            RequestOptions requestOptions = new RequestOptions();

            string[] _contentTypes = new string[] {
            };
            // The relay asks for server-sent events rather than JSON, but the result is still read
            // as a plain object through the normal client.
            string[] _accepts = new string[] {
                "text/event-stream"
            };

            var localVarContentType = ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarContentType != null) requestOptions.HeaderParameters.Add("Content-Type", localVarContentType);

            var localVarAccept = ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null) requestOptions.HeaderParameters.Add("Accept", localVarAccept);

            // Set Path Params.
            requestOptions.PathParameters.Add("deviceId", ClientUtils.ParameterToString(deviceId)); // path parameter
            requestOptions.PathParameters.Add("sourceKey", ClientUtils.ParameterToString(sourceKey)); // path parameter

            // make the HTTP request
            var localVarResponse = this.Client.Get<Object>("/v1/devices/{deviceId}/image-streams/{sourceKey}/stream", requestOptions, this.Configuration);
            // This uses the same factory rule, under the name "StreamImages".
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("StreamImages", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Stream Relay Used when a device already has active images one can be stream down the relay using this web service interface.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId"></param>
        /// <param name="sourceKey"></param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of void</returns>
        public async System.Threading.Tasks.Task StreamImagesAsync(string deviceId, string sourceKey, System.Threading.CancellationToken cancellationToken = default)
        {
            // The awaited relay response is discarded, so this task completes only after the
            // request has fully finished.
            await StreamImagesWithHttpInfoAsync(deviceId, sourceKey, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Stream Relay Used when a device already has active images one can be stream down the relay using this web service interface.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId"></param>
        /// <param name="sourceKey"></param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse</returns>
        public async System.Threading.Tasks.Task<ApiResponse<object>> StreamImagesWithHttpInfoAsync(string deviceId, string sourceKey, System.Threading.CancellationToken cancellationToken = default)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new ApiException(400, "Missing required parameter 'deviceId' when calling ImageStreamsApi->StreamImages");
            // verify the required parameter 'sourceKey' is set
            if (sourceKey == null)
                throw new ApiException(400, "Missing required parameter 'sourceKey' when calling ImageStreamsApi->StreamImages");

            RequestOptions requestOptions = new RequestOptions();

            string[] _contentTypes = new string[] {
            };
            // Keep this identical to the sync relay accept list.
            string[] _accepts = new string[] {
                "text/event-stream"
            };

            var localVarContentType = ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarContentType != null) requestOptions.HeaderParameters.Add("Content-Type", localVarContentType);

            var localVarAccept = ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null) requestOptions.HeaderParameters.Add("Accept", localVarAccept);

            // Set Path Params.
            requestOptions.PathParameters.Add("deviceId", ClientUtils.ParameterToString(deviceId)); // path parameter
            requestOptions.PathParameters.Add("sourceKey", ClientUtils.ParameterToString(sourceKey)); // path parameter

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.GetAsync<Object>("/v1/devices/{deviceId}/image-streams/{sourceKey}/stream", requestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("StreamImages", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

    }
}
