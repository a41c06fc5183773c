using System;
using System.Net.Mime;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Threading;
using System.Threading.Tasks;
using Jalsavo.ElementsHub.Client.Client;
using Jalsavo.ElementsHub.Client.Model;

namespace Jalsavo.ElementsHub.Client.Api
{
    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    public class TamsHarvestApi : IDisposable, ITamsHarvestApi
    {
        /// <summary>
        /// The default factory returns null for every call, so no response raises an exception
        /// until a constructor replaces it with the configured default factory.
        /// </summary>
        private Jalsavo.ElementsHub.Client.Client.ExceptionFactory _exceptionFactory = (name, response) => null;
        /// <summary>
        /// Initializes a new instance of the <see cref="TamsHarvestApi"/> class
        /// using the global configuration
        /// </summary>
        /// <returns></returns>
        public TamsHarvestApi() : this((string)null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TamsHarvestApi"/> class
        /// using the global configuration
        /// </summary>
        /// <param name="basePath">The target service's base path in URL format.</param>
        /// <exception cref="ApiException"></exception>
        /// <returns></returns>
        public TamsHarvestApi(string basePath)
        {
            // The global settings are merged with a configuration that sets only the base path, so
            // a null base path leaves the global value in effect. Every other setting comes from
            // the global instance.
            this.Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(
                GlobalConfiguration.Instance,
                new Jalsavo.ElementsHub.Client.Client.Configuration { BasePath = basePath }
            );
            // The ApiClient is built from the merged base path, not from the argument, so it
            // targets the same address that GetBasePath reports.
            this.ApiClient = new Jalsavo.ElementsHub.Client.Client.ApiClient(this.Configuration.BasePath);
            // One ApiClient serves as both the synchronous and the asynchronous client, so both
            // call styles share its state and settings.
            this.Client = this.ApiClient;
            this.AsynchronousClient = this.ApiClient;
            // The exception factory is assigned last, after the clients exist. From here on,
            // responses pass through the configured error mapping.
            this.ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TamsHarvestApi"/> class
        /// </summary>
        /// <returns></returns>
        public TamsHarvestApi(Jalsavo.ElementsHub.Client.Client.Configuration configuration)
        {
            // This is checked before merging so a missing configuration fails here with a clear
            // argument name rather than inside the merge.
            if (configuration == null) throw new ArgumentNullException("configuration");

            // The caller's configuration is merged over the global instance. The stored
            // Configuration is the merged result, not the object that was passed in.
            this.Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(
                GlobalConfiguration.Instance,
                configuration
            );
            this.ApiClient = new Jalsavo.ElementsHub.Client.Client.ApiClient(this.Configuration.BasePath);
            this.Client = this.ApiClient;
            this.AsynchronousClient = this.ApiClient;
            ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TamsHarvestApi"/> class
        /// using an HttpClient instance.
        /// </summary>
        /// <param name="client">An instance of HttpClient.</param>
        /// <param name="handler">An optional instance of HttpClientHandler that is used by HttpClient.</param>
        public TamsHarvestApi(System.Net.Http.HttpClient client, System.Net.Http.HttpClientHandler handler = null)
            : this(client, (string)null, handler)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TamsHarvestApi"/> class
        /// using an HttpClient instance and base url.
        /// </summary>
        /// <param name="client">An instance of HttpClient.</param>
        /// <param name="basePath">The target service's base path in URL format.</param>
        /// <param name="handler">An optional instance of HttpClientHandler that is used by HttpClient.</param>
        /// <exception cref="ApiException"></exception>
        /// <exception cref="ArgumentNullException"></exception>
        /// <returns></returns>
        public TamsHarvestApi(System.Net.Http.HttpClient client, string basePath, System.Net.Http.HttpClientHandler handler = null)
        {
            // The HttpClient is required because the ApiClient sends its requests through it. The
            // handler may be null.
            if (client == null) throw new ArgumentNullException("client");

            this.Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(
                GlobalConfiguration.Instance,
                new Jalsavo.ElementsHub.Client.Client.Configuration { BasePath = basePath
                }
            );
            // The caller's HttpClient and optional handler are passed to the ApiClient, which
            // still sets this object's ApiClient. Dispose therefore reaches it.
            this.ApiClient = new Jalsavo.ElementsHub.Client.Client.ApiClient(client, this.Configuration.BasePath, handler);
            this.Client = this.ApiClient;
            this.AsynchronousClient = this.ApiClient;
            ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TamsHarvestApi"/> class
        /// using a Configuration object and an HttpClient instance.
        /// </summary>
        /// <param name="client">An instance of HttpClient.</param>
        /// <param name="configuration">The configuration object.</param>
        /// <param name="handler">An optional instance of HttpClientHandler that is used by HttpClient.</param>
        public TamsHarvestApi(System.Net.Http.HttpClient client, Jalsavo.ElementsHub.Client.Client.Configuration configuration, System.Net.Http.HttpClientHandler handler = null)
        {
            // The configuration is checked before the client. When both are null, the error names
            // the configuration.
            if (configuration == null) throw new ArgumentNullException("configuration");
            if (client == null) throw new ArgumentNullException("client");

            this.Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(
                GlobalConfiguration.Instance,
                configuration
            );
            this.ApiClient = new Jalsavo.ElementsHub.Client.Client.ApiClient(client, this.Configuration.BasePath, handler);
            this.Client = this.ApiClient;
            this.AsynchronousClient = this.ApiClient;
            ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TamsHarvestApi"/> class
        /// using a Configuration object and client instance.
        /// </summary>
        /// <param name="client">The client interface for synchronous API access.</param>
        /// <param name="asyncClient">The client interface for asynchronous API access.</param>
        /// <param name="configuration">The configuration object.</param>
        public TamsHarvestApi(Jalsavo.ElementsHub.Client.Client.ISynchronousClient client, Jalsavo.ElementsHub.Client.Client.IAsynchronousClient asyncClient, Jalsavo.ElementsHub.Client.Client.IReadableConfiguration configuration)
        {
            if (client == null) throw new ArgumentNullException("client");
            if (asyncClient == null) throw new ArgumentNullException("asyncClient");
            if (configuration == null) throw new ArgumentNullException("configuration");

            // With injected client interfaces, ApiClient stays null and the configuration is used
            // as given, without merging with the global instance.
            this.Client = client;
            this.AsynchronousClient = asyncClient;
            this.Configuration = configuration;
            // Only this constructor leaves ApiClient null. Dispose then does nothing, and the
            // lifetime of the injected clients stays with the caller.
            this.ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Disposes resources if they were created by us
        /// </summary>
        public void Dispose()
        {
            // Only the ApiClient this object created or wrapped is disposed. The null-conditional
            // covers the injected-client constructor, where it is never set.
            this.ApiClient?.Dispose();
        }

        /// <summary>
        /// Holds the ApiClient if created
        /// </summary>
        public Jalsavo.ElementsHub.Client.Client.ApiClient ApiClient { get; set; } = null;

        /// <summary>
        /// The client for accessing this underlying API asynchronously.
        /// </summary>
        public Jalsavo.ElementsHub.Client.Client.IAsynchronousClient AsynchronousClient { get; set; }

        /// <summary>
        /// The client for accessing this underlying API synchronously.
        /// </summary>
        public Jalsavo.ElementsHub.Client.Client.ISynchronousClient Client { get; set; }

        /// <summary>
        /// Gets the base path of the API client.
        /// </summary>
        /// <value>The base path</value>
        public String GetBasePath()
        {
            // This reads the stored configuration, which holds the merged value in every
            // constructor except the injected-client one.
            return this.Configuration.BasePath;
        }

        /// <summary>
        /// Gets or sets the configuration object
        /// </summary>
        /// <value>An instance of the Configuration</value>
        public Jalsavo.ElementsHub.Client.Client.IReadableConfiguration Configuration { get; set; }

        /// <summary>
        /// Gets or sets the ExceptionFactory.
        /// </summary>
        /// <exception cref="InvalidOperationException">Multicast ExceptionFactory is not supported.</exception>
        public Jalsavo.ElementsHub.Client.Client.ExceptionFactory ExceptionFactory
        {
            get
            {
                // A combined delegate would run every factory and keep only the last result. The
                // getter refuses it, so each call site sees a single mapping.
                if (_exceptionFactory != null && _exceptionFactory.GetInvocationList().Length > 1)
                {
                    // The check runs on read, not on assignment, so a multicast value can be
                    // stored but fails at the first request that consults it.
                    throw new InvalidOperationException("Multicast delegate for ExceptionFactory is unsupported.");
                }
                return _exceptionFactory;
            }
            // Setting null is allowed. The call sites then skip error mapping and return every
            // response as is.
            set { _exceptionFactory = value; }
        }

        /// <summary>
        /// Confirm harvest delivery
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">Device ID</param>
        /// <param name="measId">Measurement ID</param>
        /// <param name="jobId"> (optional)</param>
        /// <returns>bool</returns>
        public bool ConfirmHarvestDelivery(string deviceId, string measId, string jobId = null)
        {
            // This returns only the deserialized body. Status and headers are available through
            // the WithHttpInfo variant.
            Jalsavo.ElementsHub.Client.Client.ApiResponse<bool> localVarResponse = ConfirmHarvestDeliveryWithHttpInfo(deviceId, measId, jobId);
            return localVarResponse.Data;
        }

        /// <summary>
        /// Confirm harvest delivery
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">Device ID</param>
        /// <param name="measId">Measurement ID</param>
        /// <param name="jobId"> (optional)</param>
        /// <returns>ApiResponse of bool</returns>
        public Jalsavo.ElementsHub.Client.Client.ApiResponse<bool> ConfirmHarvestDeliveryWithHttpInfo(string deviceId, string measId, string jobId = null)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling TamsHarvestApi->ConfirmHarvestDelivery");
            // verify the required parameter 'measId' is set
            if (measId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'measId' when calling TamsHarvestApi->ConfirmHarvestDelivery");

            // Each call builds fresh request options, so headers and parameters never carry over
            // between requests.
            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            // The request has no body, so no content type is listed. The selector may then return
            // null, and the header is left off.
            string[] _contentTypes = new string[] {
            };

            string[] _accepts = new string[] {
                "application/json"
            };

            // A Content-Type header is added only when the selector yields a value. With the empty
            // list above, none may be sent.
            var localVarContentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarContentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarContentType);

            var localVarAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarAccept);

            // Both identifiers fill the placeholders in the route template. Their names must match
            // the braces in the path string exactly.
            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter
            localVarRequestOptions.PathParameters.Add("measId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(measId)); // path parameter
            // Optional query values are added only when set. A null jobId leaves the query string
            // without that key, not with an empty value.
            if (jobId != null)
            {
                localVarRequestOptions.QueryParameters.Add(Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToMultiMap("", "jobId", jobId)); // query parameter
            }

            // make the HTTP request
            var localVarResponse = this.Client.Delete<bool>("/v1/devices/{deviceId}/harvest/deliveries/{measId}", localVarRequestOptions, this.Configuration);
            // The factory sees every response, successful or not. It decides whether a status
            // becomes an exception; a null result means the response is returned.
            if (ExceptionFactory != null)
            {
                // The operation name passed here lets the factory tell which endpoint failed. It
                // must match the public method name for messages to be accurate.
                Exception _exception = ExceptionFactory("ConfirmHarvestDelivery", localVarResponse);
                if (_exception != null) throw _exception;
            }

            // The full response is returned, including status and headers, after the factory has
            // had its chance to throw.
            return localVarResponse;
        }

        /// <summary>
        /// Confirm harvest delivery
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">Device ID</param>
        /// <param name="measId">Measurement ID</param>
        /// <param name="jobId"> (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of bool</returns>
        public async System.Threading.Tasks.Task<bool> ConfirmHarvestDeliveryAsync(string deviceId, string measId, string jobId = null, System.Threading.CancellationToken cancellationToken = default)
        {
            // ConfigureAwait(false) keeps the continuation off the caller's synchronization
            // context, so blocking callers do not deadlock waiting on it.
            Jalsavo.ElementsHub.Client.Client.ApiResponse<bool> localVarResponse = await ConfirmHarvestDeliveryWithHttpInfoAsync(deviceId, measId, jobId, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <summary>
        /// Confirm harvest delivery
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">Device ID</param>
        /// <param name="measId">Measurement ID</param>
        /// <param name="jobId"> (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (bool)</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<bool>> ConfirmHarvestDeliveryWithHttpInfoAsync(string deviceId, string measId, string jobId = null, System.Threading.CancellationToken cancellationToken = default)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling TamsHarvestApi->ConfirmHarvestDelivery");
            // verify the required parameter 'measId' is set
            if (measId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'measId' when calling TamsHarvestApi->ConfirmHarvestDelivery");

            // The asynchronous variant repeats the same request building as the synchronous one.
            // The two must be changed together to send identical requests.
            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            string[] _contentTypes = new string[] {
            };

            string[] _accepts = new string[] {
                "application/json"
            };

            var localVarContentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarContentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarContentType);

            var localVarAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarAccept);

            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter
            localVarRequestOptions.PathParameters.Add("measId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(measId)); // path parameter
            if (jobId != null)
            {
                localVarRequestOptions.QueryParameters.Add(Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToMultiMap("", "jobId", jobId)); // query parameter
            }

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.DeleteAsync<bool>("/v1/devices/{deviceId}/harvest/deliveries/{measId}", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("ConfirmHarvestDelivery", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Get harvest batches
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">Device ID</param>
        /// <param name="address"> (optional)</param>
        /// <returns>TamsHarvestBatchList</returns>
        public Jalsavo.ElementsHub.Client.Model.TamsHarvestBatchList GetHarvestBatches(string deviceId, string address = null)
        {
            // Only the batch list body is returned. Use the WithHttpInfo variant when the status
            // code is needed.
            Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.TamsHarvestBatchList> localVarResponse = GetHarvestBatchesWithHttpInfo(deviceId, address);
            return localVarResponse.Data;
        }

        /// <summary>
        /// Get harvest batches
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">Device ID</param>
        /// <param name="address"> (optional)</param>
        /// <returns>ApiResponse of TamsHarvestBatchList</returns>
        public Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.TamsHarvestBatchList> GetHarvestBatchesWithHttpInfo(string deviceId, string address = null)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling TamsHarvestApi->GetHarvestBatches");

            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            string[] _contentTypes = new string[] {
            };

            string[] _accepts = new string[] {
                "application/json"
            };

            var localVarContentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarContentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarContentType);

            var localVarAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarAccept);

            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter
            // Without an address, no query key is sent and the server's default selection applies.
            if (address != null)
            {
                localVarRequestOptions.QueryParameters.Add(Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToMultiMap("", "address", address)); // query parameter
            }

            // make the HTTP request
            var localVarResponse = this.Client.Get<Jalsavo.ElementsHub.Client.Model.TamsHarvestBatchList>("/v1/devices/{deviceId}/harvest/batches", localVarRequestOptions, this.Configuration);
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("GetHarvestBatches", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Get harvest batches
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">Device ID</param>
        /// <param name="address"> (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of TamsHarvestBatchList</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Model.TamsHarvestBatchList> GetHarvestBatchesAsync(string deviceId, string address = null, System.Threading.CancellationToken cancellationToken = default)
        {
            Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.TamsHarvestBatchList> localVarResponse = await GetHarvestBatchesWithHttpInfoAsync(deviceId, address, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <summary>
        /// Get harvest batches
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">Device ID</param>
        /// <param name="address"> (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (TamsHarvestBatchList)</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.TamsHarvestBatchList>> GetHarvestBatchesWithHttpInfoAsync(string deviceId, string address = null, System.Threading.CancellationToken cancellationToken = default)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling TamsHarvestApi->GetHarvestBatches");

            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            string[] _contentTypes = new string[] {
            };

            string[] _accepts = new string[] {
                "application/json"
            };

            var localVarContentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarContentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarContentType);

            var localVarAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarAccept);

            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter
            if (address != null)
            {
                localVarRequestOptions.QueryParameters.Add(Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToMultiMap("", "address", address)); // query parameter
            }

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.GetAsync<Jalsavo.ElementsHub.Client.Model.TamsHarvestBatchList>("/v1/devices/{deviceId}/harvest/batches", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("GetHarvestBatches", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Get harvest delivery
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">Device ID</param>
        /// <param name="measId">Measurement ID</param>
        /// <param name="jobId"> (optional)</param>
        /// <returns>FileParameter</returns>
        public Jalsavo.ElementsHub.Client.Client.FileParameter GetHarvestDelivery(string deviceId, string measId, string jobId = null)
        {
            Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Client.FileParameter> localVarResponse = GetHarvestDeliveryWithHttpInfo(deviceId, measId, jobId);
            return localVarResponse.Data;
        }

        /// <summary>
        /// Get harvest delivery
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">Device ID</param>
        /// <param name="measId">Measurement ID</param>
        /// <param name="jobId"> (optional)</param>
        /// <returns>ApiResponse of FileParameter</returns>
        public Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Client.FileParameter> GetHarvestDeliveryWithHttpInfo(string deviceId, string measId, string jobId = null)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling TamsHarvestApi->GetHarvestDelivery");
            // verify the required parameter 'measId' is set
            if (measId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'measId' when calling TamsHarvestApi->GetHarvestDelivery");

            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            string[] _contentTypes = new string[] {
            };

            // Both octet-stream and JSON are accepted, so a JSON reply can still be read on the
            // same call. The selector decides which Accept value goes out.
            string[] _accepts = new string[] {
                "application/octet-stream",
                "application/json",
            };

            var localVarContentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarContentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarContentType);

            var localVarAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarAccept);

            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter
            localVarRequestOptions.PathParameters.Add("measId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(measId)); // path parameter
            if (jobId != null)
            {
                localVarRequestOptions.QueryParameters.Add(Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToMultiMap("", "jobId", jobId)); // query parameter
            }

            // make the HTTP request
            var localVarResponse = this.Client.Get<Jalsavo.ElementsHub.Client.Client.FileParameter>("/v1/devices/{deviceId}/harvest/deliveries/{measId}", localVarRequestOptions, this.Configuration);
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("GetHarvestDelivery", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Get harvest delivery
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">Device ID</param>
        /// <param name="measId">Measurement ID</param>
        /// <param name="jobId"> (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of FileParameter</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.FileParameter> GetHarvestDeliveryAsync(string deviceId, string measId, string jobId = null, System.Threading.CancellationToken cancellationToken = default)
        {
            Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Client.FileParameter> localVarResponse = await GetHarvestDeliveryWithHttpInfoAsync(deviceId, measId, jobId, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <summary>
        /// Get harvest delivery
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">Device ID</param>
        /// <param name="measId">Measurement ID</param>
        /// <param name="jobId"> (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (FileParameter)</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Client.FileParameter>> GetHarvestDeliveryWithHttpInfoAsync(string deviceId, string measId, string jobId = null, System.Threading.CancellationToken cancellationToken = default)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling TamsHarvestApi->GetHarvestDelivery");
            // verify the required parameter 'measId' is set
            if (measId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'measId' when calling TamsHarvestApi->GetHarvestDelivery");

            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            string[] _contentTypes = new string[] {
            };

            // This list must stay in step with the one in the synchronous variant so both send the
            // same Accept header.
            string[] _accepts = new string[] {
                "application/octet-stream",
                "application/json"
            };

            var localVarContentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarContentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarContentType);

            var localVarAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarAccept);

            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter
            localVarRequestOptions.PathParameters.Add("measId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(measId)); // path parameter
            if (jobId != null)
            {
                localVarRequestOptions.QueryParameters.Add(Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToMultiMap("", "jobId", jobId)); // query parameter
            }

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.GetAsync<Jalsavo.ElementsHub.Client.Client.FileParameter>("/v1/devices/{deviceId}/harvest/deliveries/{measId}", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("GetHarvestDelivery", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Get harvest link status
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">Device ID</param>
        /// <param name="address"> (optional)</param>
        /// <param name="preferWired"> (optional)</param>
        /// <returns>TamsLinkProbe</returns>
        public Jalsavo.ElementsHub.Client.Model.TamsLinkProbe GetHarvestLink(string deviceId, string address = null, bool? preferWired = default(bool?))
        {
            Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.TamsLinkProbe> localVarResponse = GetHarvestLinkWithHttpInfo(deviceId, address, preferWired);
            return localVarResponse.Data;
        }

        /// <summary>
        /// Get harvest link status
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">Device ID</param>
        /// <param name="address"> (optional)</param>
        /// <param name="preferWired"> (optional)</param>
        /// <returns>ApiResponse of TamsLinkProbe</returns>
        public Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.TamsLinkProbe> GetHarvestLinkWithHttpInfo(string deviceId, string address = null, bool? preferWired = default(bool?))
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling TamsHarvestApi->GetHarvestLink");

            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            string[] _contentTypes = new string[] {
            };

            string[] _accepts = new string[] {
                "application/json"
            };

            var localVarContentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarContentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarContentType);

            var localVarAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarAccept);

            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter
            if (address != null)
            {
                localVarRequestOptions.QueryParameters.Add(Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToMultiMap("", "address", address)); // query parameter
            }
            // The nullable flag is sent only when it has a value, so false is sent explicitly
            // while null omits the key.
            if (preferWired != null)
            {
                // The boolean is converted by the client utilities, so its text form on the wire
                // follows their formatting, not bool.ToString.
                localVarRequestOptions.QueryParameters.Add(Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToMultiMap("", "preferWired", preferWired)); // query parameter
            }

            // make the HTTP request
            var localVarResponse = this.Client.Get<Jalsavo.ElementsHub.Client.Model.TamsLinkProbe>("/v1/devices/{deviceId}/harvest/link", localVarRequestOptions, this.Configuration);
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("GetHarvestLink", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Get harvest link status
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">Device ID</param>
        /// <param name="address"> (optional)</param>
        /// <param name="preferWired"> (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of TamsLinkProbe</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Model.TamsLinkProbe> GetHarvestLinkAsync(string deviceId, string address = null, bool? preferWired = default(bool?), System.Threading.CancellationToken cancellationToken = default)
        {
            Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.TamsLinkProbe> localVarResponse = await GetHarvestLinkWithHttpInfoAsync(deviceId, address, preferWired, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <summary>
        /// Get harvest link status
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">Device ID</param>
        /// <param name="address"> (optional)</param>
        /// <param name="preferWired"> (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (TamsLinkProbe)</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.TamsLinkProbe>> GetHarvestLinkWithHttpInfoAsync(string deviceId, string address = null, bool? preferWired = default(bool?), System.Threading.CancellationToken cancellationToken = default)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling TamsHarvestApi->GetHarvestLink");

            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            string[] _contentTypes = new string[] {
            };

            string[] _accepts = new string[] {
                "application/json"
            };

            var localVarContentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarContentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarContentType);

            var localVarAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarAccept);

            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter
            if (address != null)
            {
                localVarRequestOptions.QueryParameters.Add(Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToMultiMap("", "address", address)); // query parameter
            }
            if (preferWired != null)
            {
                localVarRequestOptions.QueryParameters.Add(Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToMultiMap("", "preferWired", preferWired)); // query parameter
            }

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.GetAsync<Jalsavo.ElementsHub.Client.Model.TamsLinkProbe>("/v1/devices/{deviceId}/harvest/link", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("GetHarvestLink", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Stream harvest events (Server-Sent Events)
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">Device ID</param>
        /// <param name="jobId"> (optional)</param>
        /// <param name="after"> (optional)</param>
        /// <returns></returns>
        public void StreamHarvestEvents(string deviceId, string jobId = null, long? after = default(long?))
        {
            // The response is discarded, so this returns once the call completes. Errors still
            // surface through the exception factory.
            StreamHarvestEventsWithHttpInfo(deviceId, jobId, after);
        }

        /// <summary>
        /// Stream harvest events (Server-Sent Events)
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">Device ID</param>
        /// <param name="jobId"> (optional)</param>
        /// <param name="after"> (optional)</param>
        /// <returns>ApiResponse of Object(void)</returns>
        public Jalsavo.ElementsHub.Client.Client.ApiResponse<Object> StreamHarvestEventsWithHttpInfo(string deviceId, string jobId = null, long? after = default(long?))
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling TamsHarvestApi->StreamHarvestEvents");

            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            string[] _contentTypes = new string[] {
            };

            // Only text/event-stream is accepted for this route. The body is requested as Object
            // because no event model is bound here.
            string[] _accepts = new string[] {
                "text/event-stream"
            };

            var localVarContentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarContentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarContentType);

            var localVarAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarAccept);

            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter
            if (jobId != null)
            {
                localVarRequestOptions.QueryParameters.Add(Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToMultiMap("", "jobId", jobId)); // query parameter
            }
            // The long value is sent only when set. A value of zero is still sent, because only
            // null omits it.
            if (after != null)
            {
                // The after value is passed through unchanged, so the server decides how it
                // filters events.
                localVarRequestOptions.QueryParameters.Add(Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToMultiMap("", "after", after)); // query parameter
            }

            // make the HTTP request
            var localVarResponse = this.Client.Get<Object>("/v1/devices/{deviceId}/harvest/events", localVarRequestOptions, this.Configuration);
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("StreamHarvestEvents", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Stream harvest events (Server-Sent Events)
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">Device ID</param>
        /// <param name="jobId"> (optional)</param>
        /// <param name="after"> (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of void</returns>
        public async System.Threading.Tasks.Task StreamHarvestEventsAsync(string deviceId, string jobId = null, long? after = default(long?), System.Threading.CancellationToken cancellationToken = default)
        {
            // The response is awaited but dropped, so the task completes when the request
            // completes and carries no data.
            await StreamHarvestEventsWithHttpInfoAsync(deviceId, jobId, after, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Stream harvest events (Server-Sent Events)
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">Device ID</param>
        /// <param name="jobId"> (optional)</param>
        /// <param name="after"> (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<Object>> StreamHarvestEventsWithHttpInfoAsync(string deviceId, string jobId = null, long? after = default(long?), System.Threading.CancellationToken cancellationToken = default)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling TamsHarvestApi->StreamHarvestEvents");

            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            string[] _contentTypes = new string[] {
            };

            string[] _accepts = new string[] {
                "text/event-stream"
            };

            var localVarContentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarContentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarContentType);

            var localVarAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarAccept);

            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter
            if (jobId != null)
            {
                localVarRequestOptions.QueryParameters.Add(Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToMultiMap("", "jobId", jobId)); // query parameter
            }
            if (after != null)
            {
                localVarRequestOptions.QueryParameters.Add(Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToMultiMap("", "after", after)); // query parameter
            }

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.GetAsync<Object>("/v1/devices/{deviceId}/harvest/events", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("StreamHarvestEvents", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

    }
}
