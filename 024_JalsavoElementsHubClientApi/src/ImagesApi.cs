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
    public class ImagesApi : IImagesApi
    {
        /// <summary>
        /// Until a constructor replaces it, this factory maps every response to no exception, so a
        /// failed call returns its response instead of throwing. Every constructor shown overwrites
        /// it with the default factory.
        /// </summary>
        private ExceptionFactory _exceptionFactory = (name, response) => null;

        /// <summary>
        /// Initializes a new instance of the <see cref="ImagesApi"/> class
        /// using the global configuration
        /// </summary>
        public ImagesApi() : this((string)null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ImagesApi"/> class
        /// using the global configuration
        /// </summary>
        /// <param name="basePath">Base URL for the API path</param>
        public ImagesApi(string basePath)
        {
            // Per-instance values are merged over GlobalConfiguration.Instance, so a null base
            // path leaves the global base path in force.
            this.Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(
                GlobalConfiguration.Instance,
                new Configuration { BasePath = basePath }
            );
            // ApiClient is created from the merged base path, so it must follow the merge; the
            // same object serves as both the sync and the async client.
            this.ApiClient = new ApiClient(this.Configuration.BasePath);
            this.Client = this.ApiClient;
            this.AsynchronousClient = this.ApiClient;
            this.ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ImagesApi"/> class
        /// using a Configuration object
        /// </summary>
        /// <param name="configuration">An instance of Configuration</param>
        public ImagesApi(Client.Configuration configuration)
        {
            // Checked before merging so a missing configuration fails here rather than inside
            // MergeConfigurations.
            if (configuration == null) throw new ArgumentNullException("configuration");

            this.Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(
                GlobalConfiguration.Instance,
                configuration
            );
            this.ApiClient = new ApiClient(this.Configuration.BasePath);
            this.Client = this.ApiClient;
            this.AsynchronousClient = this.ApiClient;
            this.ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ImagesApi"/> class
        /// using an HttpClient
        /// </summary>
        /// <param name="client">An instance of HttpClient</param>
        /// <param name="handler">An optional instance of HttpClientHandler that is used by HttpClient</param>
        public ImagesApi(HttpClient client, HttpClientHandler handler = null) : this(client, (string)null, handler)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ImagesApi"/> class
        /// using an HttpClient
        /// </summary>
        /// <param name="client">An instance of HttpClient</param>
        /// <param name="basePath">Base URL for the API path</param>
        /// <param name="handler">An optional instance of HttpClientHandler that is used by HttpClient</param>
        public ImagesApi(HttpClient client, string basePath, HttpClientHandler handler = null)
        {
            // The supplied HttpClient is wrapped, and Dispose disposes the wrapping ApiClient.
            if (client == null) throw new ArgumentNullException("client");

            this.Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(
                GlobalConfiguration.Instance,
                new Configuration { BasePath = basePath }
            );
            // The optional handler is passed through with the caller's HttpClient; it may be null.
            this.ApiClient = new ApiClient(client, this.Configuration.BasePath, handler);
            this.Client = this.ApiClient;
            this.AsynchronousClient = this.ApiClient;
            this.ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ImagesApi"/> class
        /// using a Configuration object
        /// </summary>
        /// <param name="client">An instance of HttpClient</param>
        /// <param name="configuration">An instance of Configuration</param>
        /// <param name="handler">An optional instance of HttpClientHandler that is used by HttpClient</param>
        public ImagesApi(HttpClient client, Client.Configuration configuration, HttpClientHandler handler = null)
        {
            if (configuration == null) throw new ArgumentNullException("configuration");
            if (client == null) throw new ArgumentNullException("client");

            this.Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(
                GlobalConfiguration.Instance,
                configuration
            );
            this.ApiClient = new ApiClient(client, this.Configuration.BasePath, handler);
            this.Client = this.ApiClient;
            this.AsynchronousClient = this.ApiClient;
            this.ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ImagesApi"/> class
        /// using a Configuration object
        /// </summary>
        /// <param name="client">An instance of ISynchronousClient</param>
        /// <param name="asyncClient">An instance of IAsynchronousClient</param>
        /// <param name="configuration">An instance of Configuration</param>
        public ImagesApi(ISynchronousClient client, IAsynchronousClient asyncClient, IReadableConfiguration configuration)
        {
            // Injected clients bypass the merge with the global configuration, so the
            // configuration given here is used exactly as supplied.
            if (client == null) throw new ArgumentNullException("client");
            if (asyncClient == null) throw new ArgumentNullException("asyncClient");
            if (configuration == null) throw new ArgumentNullException("configuration");

            // Client and AsynchronousClient may be different objects here; sync calls go only
            // through Client and async calls only through AsynchronousClient.
            this.Client = client;
            this.AsynchronousClient = asyncClient;
            this.Configuration = configuration;
            this.ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Disposes resources if they were created by us
        /// </summary>
        public void Dispose()
        {
            // Only the ApiClient created by a constructor is disposed. With injected synchronous
            // and asynchronous clients ApiClient stays null, and their lifetime remains with the
            // caller.
            this.ApiClient?.Dispose();
        }

        /// <summary>
        /// Holds the ApiClient if created
        /// </summary>
        public ApiClient ApiClient { get; set; }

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
            // Reads the merged or injected configuration, not the ApiClient, so it reflects any
            // later replacement of Configuration.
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
                // A delegate built with += carries several targets, and invoking it would return
                // only the last target's exception, so a multicast factory is refused on read
                // rather than silently dropping earlier results.
                if (_exceptionFactory != null && _exceptionFactory.GetInvocationList().Length > 1)
                {
                    throw new InvalidOperationException("Multicast delegate for ExceptionFactory is unsupported.");
                }
                return _exceptionFactory;
            }
            set { _exceptionFactory = value; }
        }

        /// <summary>
        /// Gets an image
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">The device ID as supplied through discovery.</param>
        /// <param name="sourceKey">The unique key for the image stream. Use to differentiate between stream sources.</param>
        /// <param name="exposureTimeMilliseconds"> (optional)</param>
        /// <returns>FileParameter</returns>
        public FileParameter GetImage(string deviceId, string sourceKey, double? exposureTimeMilliseconds = default(double?))
        {
            // Only the body is returned; status and headers are dropped, and a failed call
            // surfaces as an exception from the factory, not as a null result.
            ApiResponse<FileParameter> localVarResponse = GetImageWithHttpInfo(deviceId, sourceKey, exposureTimeMilliseconds);
            return localVarResponse.Data;
        }

        /// <summary>
        /// Gets an image
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">The device ID as supplied through discovery.</param>
        /// <param name="sourceKey">The unique key for the image stream. Use to differentiate between stream sources.</param>
        /// <param name="exposureTimeMilliseconds"> (optional)</param>
        /// <returns>ApiResponse of FileParameter</returns>
        public ApiResponse<FileParameter> GetImageWithHttpInfo(string deviceId, string sourceKey, double? exposureTimeMilliseconds = default(double?))
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling ImagesApi->GetImage");
            // verify the required parameter 'sourceKey' is set
            if (sourceKey == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'sourceKey' when calling ImagesApi->GetImage");

            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            // No request body is sent, so the content type list is empty and the Content-Type
            // header is added only if the selector still returns a value.
            string[] _contentTypes = new string[] {
            };

            // to determine the Content-Type header
            string localVarHttpContentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarHttpContentType != null) localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            // The image may come back as raw bytes, PNG or BMP; the result is read as a file
            // whatever the server picks among these.
            string[] _accepts = new string[] {
                "application/octet-stream",
                "image/png",
                "image/bmp"
            };

            var localVarHttpHeaderAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null) localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            // Both path values are converted to strings and substituted into the route template
            // placeholders of the same names.
            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter
            localVarRequestOptions.PathParameters.Add("sourceKey", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(sourceKey)); // path parameter
            // When exposure time is null the query parameter is left out entirely, letting the hub
            // apply its own exposure.
            if (exposureTimeMilliseconds != null)
            {
                // The empty collection format passes the single double value as one
                // exposureTimeMilliseconds entry.
                localVarRequestOptions.QueryParameters.Add(Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToMultiMap("", "exposureTimeMilliseconds", exposureTimeMilliseconds));
            }

            // make the HTTP request
            var localVarResponse = this.Client.Get<FileParameter>("/v1/devices/{deviceId}/images/{sourceKey}", localVarRequestOptions, this.Configuration);
            // Setting ExceptionFactory to null turns off all error mapping: the raw response is
            // returned even for failed calls, and the caller must check the status itself.
            if (ExceptionFactory != null)
            {
                // The operation name is passed so one shared factory can tell which call failed;
                // it stays "GetImage" for both the plain and the HttpInfo form.
                Exception exception = ExceptionFactory("GetImage", localVarResponse);
                if (exception != null) throw exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Gets an image
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">The device ID as supplied through discovery.</param>
        /// <param name="sourceKey">The unique key for the image stream. Use to differentiate between stream sources.</param>
        /// <param name="exposureTimeMilliseconds"> (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of FileParameter</returns>
        public async System.Threading.Tasks.Task<FileParameter> GetImageAsync(string deviceId, string sourceKey, double? exposureTimeMilliseconds = default(double?), System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            // ConfigureAwait(false) avoids resuming on the caller's context, so blocking on this
            // task from a UI thread does not deadlock here.
            Jalsavo.ElementsHub.Client.Client.ApiResponse<FileParameter> localVarResponse = await GetImageWithHttpInfoAsync(deviceId, sourceKey, exposureTimeMilliseconds, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <summary>
        /// Gets an image
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">The device ID as supplied through discovery.</param>
        /// <param name="sourceKey">The unique key for the image stream. Use to differentiate between stream sources.</param>
        /// <param name="exposureTimeMilliseconds"> (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (FileParameter)</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<FileParameter>> GetImageWithHttpInfoAsync(string deviceId, string sourceKey, double? exposureTimeMilliseconds = default(double?), System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling ImagesApi->GetImage");
            // verify the required parameter 'sourceKey' is set
            if (sourceKey == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'sourceKey' when calling ImagesApi->GetImage");

            // The request is built the same way as in the synchronous method; a change to headers
            // or parameters must be made in both.
            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            string[] _contentTypes = new string[] {
            };

            // to determine the Content-Type header
            string localVarHttpContentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarHttpContentType != null) localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            string[] _accepts = new string[] {
                "application/octet-stream",
                "image/png",
                "image/bmp"
            };

            var localVarHttpHeaderAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null) localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter
            localVarRequestOptions.PathParameters.Add("sourceKey", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(sourceKey)); // path parameter
            if (exposureTimeMilliseconds != null)
            {
                // Same omission rule as the synchronous path: no value means no query parameter.
                localVarRequestOptions.QueryParameters.Add(Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToMultiMap("", "exposureTimeMilliseconds", exposureTimeMilliseconds));
            }

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.GetAsync<FileParameter>("/v1/devices/{deviceId}/images/{sourceKey}", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            // Same rule as the synchronous path: a null factory or a null result means the
            // response is handed back unchanged.
            if (ExceptionFactory != null)
            {
                Exception exception = ExceptionFactory("GetImage", localVarResponse);
                if (exception != null) throw exception;
            }

            return localVarResponse;
        }

    }
}
