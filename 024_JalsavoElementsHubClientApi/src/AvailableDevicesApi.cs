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
    public class AvailableDevicesApi : IDisposable, IAvailableDevicesApi, IAvailableDevicesApiSync, Jalsavo.ElementsHub.Client.Client.IApiAccessor, IAvailableDevicesApiAsync
    {
        /// <summary>
        /// A factory returning null raises nothing for any response. Each constructor overwrites it
        /// with Configuration.DefaultExceptionFactory before returning.
        /// </summary>
        private Jalsavo.ElementsHub.Client.Client.ExceptionFactory _exceptionFactory = (name, response) => null;

        /// <summary>
        /// Initializes a new instance of the <see cref="AvailableDevicesApi"/> class
        /// using the global configuration.
        /// </summary>
        public AvailableDevicesApi() : this((string)null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AvailableDevicesApi"/> class
        /// using the global configuration.
        /// </summary>
        /// <param name="basePath">Base path (overrides default value in the global configuration)</param>
        public AvailableDevicesApi(String basePath)
        {
            Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(
                Jalsavo.ElementsHub.Client.Client.GlobalConfiguration.Instance,
                new Jalsavo.ElementsHub.Client.Client.Configuration { BasePath = basePath }
            );
            // Built from the merged Configuration, which must already be assigned. The base path
            // used is the merged one, not the raw argument.
            ApiClient = new Jalsavo.ElementsHub.Client.Client.ApiClient(Configuration.BasePath);
            // The same ApiClient backs both blocking and asynchronous calls. Replacing just one of
            // these properties splits the two paths across different clients.
            Client = ApiClient;
            AsynchronousClient = ApiClient;
            ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AvailableDevicesApi"/> class
        /// using Configuration
        /// </summary>
        /// <param name="configuration">An instance of Configuration</param>
        public AvailableDevicesApi(Jalsavo.ElementsHub.Client.Client.Configuration configuration)
        {
            // Rejects null before anything is assigned, so a failed construction leaves no partly
            // set object behind.
            if (configuration == null) throw new ArgumentNullException("configuration");

            Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(
                Jalsavo.ElementsHub.Client.Client.GlobalConfiguration.Instance,
                configuration
            );
            ApiClient = new Jalsavo.ElementsHub.Client.Client.ApiClient(Configuration.BasePath);
            Client = ApiClient;
            AsynchronousClient = ApiClient;
            ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AvailableDevicesApi"/> class
        /// using a Configuration and HttpClient.
        /// </summary>
        /// <param name="client">An instance of HttpClient</param>
        /// <param name="handler">Some custom message handler</param>
        public AvailableDevicesApi(HttpClient client, HttpClientHandler handler = null) : this(client, (string)null, handler)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AvailableDevicesApi"/> class
        /// using a Configuration and basePath.
        /// </summary>
        /// <param name="client">An instance of HttpClient</param>
        /// <param name="basePath">Base path (overrides default value in configuration)</param>
        /// <param name="handler">Some custom message handler</param>
        public AvailableDevicesApi(HttpClient client, string basePath, HttpClientHandler handler = null)
        {
            // Only the HttpClient must be non-null. A null basePath leaves the result of the merge
            // with the global configuration in force.
            if (client == null) throw new ArgumentNullException("client");

            Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(
                Jalsavo.ElementsHub.Client.Client.GlobalConfiguration.Instance,
                new Configuration { BasePath = basePath }
            );
            ApiClient = new Jalsavo.ElementsHub.Client.Client.ApiClient(client, Configuration.BasePath, handler);
            Client = ApiClient;
            AsynchronousClient = ApiClient;
            ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AvailableDevicesApi"/> class
        /// using a Configuration and HttpClient.
        /// </summary>
        /// <param name="client">An instance of HttpClient</param>
        /// <param name="configuration">Configuration</param>
        /// <param name="handler">Custom HttpMessage handlee</param>
        public AvailableDevicesApi(HttpClient client, Jalsavo.ElementsHub.Client.Client.Configuration configuration, HttpClientHandler handler = null)
        {
            // Configuration is checked first, so when both arguments are null the exception names
            // configuration.
            if (configuration == null) throw new ArgumentNullException("configuration");
            if (client == null) throw new ArgumentNullException("client");

            Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(
                Jalsavo.ElementsHub.Client.Client.GlobalConfiguration.Instance,
                configuration
            );
            ApiClient = new Jalsavo.ElementsHub.Client.Client.ApiClient(client, Configuration.BasePath, handler);
            Client = ApiClient;
            AsynchronousClient = ApiClient;
            ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AvailableDevicesApi"/> class
        /// </summary>
        public AvailableDevicesApi(Jalsavo.ElementsHub.Client.Client.ISynchronousClient client, Jalsavo.ElementsHub.Client.Client.IAsynchronousClient asyncClient, Jalsavo.ElementsHub.Client.Client.IReadableConfiguration configuration)
        {
            if (client == null) throw new ArgumentNullException("client");
            if (asyncClient == null) throw new ArgumentNullException("asyncClient");
            if (configuration == null) throw new ArgumentNullException("configuration");

            // The supplied clients and configuration are used directly and are not merged with
            // GlobalConfiguration.Instance. ApiClient stays null, so Dispose leaves these clients
            // to the caller.
            Client = client;
            AsynchronousClient = asyncClient;
            Configuration = configuration;
            ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Disposes the ApiClient, if any
        /// </summary>
        public void Dispose()
        {
            // ApiClient is null after the separate-clients constructor or if cleared, and then
            // this is a no-op. Otherwise it is the same object held by Client and
            // AsynchronousClient, so both stop working once it is disposed.
            ApiClient?.Dispose();
        }

        /// <summary>
        /// Gets the base path of the API client.
        /// </summary>
        /// <value>The base path</value>
        public String GetBasePath()
        {
            // Reads the current Configuration, not ApiClient, so a Configuration assigned after
            // construction changes this value even though ApiClient was created with the earlier
            // path.
            return this.Configuration.BasePath;
        }

        /// <summary>
        /// Gets or sets the configuration object
        /// </summary>
        /// <value>An instance of the Configuration</value>
        public Jalsavo.ElementsHub.Client.Client.IReadableConfiguration Configuration { get; set; }

        /// <summary>
        /// Provides a factory method hook for the creation of exceptions.
        /// </summary>
        public Jalsavo.ElementsHub.Client.Client.ExceptionFactory ExceptionFactory
        {
            get
            {
                // Combining factories with += yields one delegate that returns only the last
                // result, so a multicast value is rejected when read. The setter still accepts it,
                // and every call below then fails with InvalidOperationException after its request
                // has been sent.
                if (_exceptionFactory != null && _exceptionFactory.GetInvocationList().Length > 1)
                {
                    throw new InvalidOperationException("Multicast delegate for ExceptionFactory is unsupported.");
                }
                return _exceptionFactory;
            }
            set { _exceptionFactory = value; }
        }

        /// <summary>
        /// Gets or Sets ApiClient
        /// </summary>
        public Jalsavo.ElementsHub.Client.Client.ApiClient ApiClient { get; set; }

        /// <summary>
        /// Gets or Sets AsynchronousClient
        /// </summary>
        public Jalsavo.ElementsHub.Client.Client.IAsynchronousClient AsynchronousClient { get; set; }

        /// <summary>
        /// Gets or Sets SynchronousClient
        /// </summary>
        public Jalsavo.ElementsHub.Client.Client.ISynchronousClient Client { get; set; }

        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">The unique id of the device.</param>
        /// <returns>AvailableDevice</returns>
        public AvailableDevice GetAvailableDevice(string deviceId)
        {
            // Returns only Data. Status code and headers are available through
            // GetAvailableDeviceWithHttpInfo.
            Jalsavo.ElementsHub.Client.Client.ApiResponse<AvailableDevice> localVarResponse = GetAvailableDeviceWithHttpInfo(deviceId);
            return localVarResponse.Data;
        }

        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">The unique id of the device.</param>
        /// <returns>ApiResponse of AvailableDevice</returns>
        public Jalsavo.ElementsHub.Client.Client.ApiResponse< AvailableDevice > GetAvailableDeviceWithHttpInfo(string deviceId)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling AvailableDevicesApi->GetAvailableDevice");

            // Reached only with a non-null deviceId. A null id raises ApiException with code 400
            // above before any request is made, so that 400 is produced locally rather than by the
            // server.
            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            string[] _contentTypes = new string[] {
            };

            // to determine the Content-Type header
            string[] _contentTypes2 = new string[] {
                "application/json"
            };
            String localVarHttpContentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarHttpContentType != null) localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            // to determine the Accept header
            String _accepts = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_contentTypes2);
            if (_accepts != null) localVarRequestOptions.HeaderParameters.Add("Accept", _accepts);

            // The key must match the {deviceId} placeholder in the path template below exactly.
            // The value goes through ParameterToString first.
            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter


            // make the HTTP request
            var localVarResponse = this.Client.Get<AvailableDevice>("/v1/available-devices/{deviceId}", localVarRequestOptions, this.Configuration);

            // With ExceptionFactory set to null the response is returned as is, whatever its
            // status.
            if (ExceptionFactory != null)
            {
                // The name given to the factory is the public call name, shared by the blocking
                // and asynchronous forms, so errors from either read the same.
                Exception _exception = ExceptionFactory("GetAvailableDevice", localVarResponse);
                // A null result from the factory accepts the response.
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">The unique id of the device.</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of AvailableDevice</returns>
        public async System.Threading.Tasks.Task<AvailableDevice> GetAvailableDeviceAsync(string deviceId, CancellationToken cancellationToken = default)
        {
            // ConfigureAwait(false) stops the continuation from resuming on the caller's
            // synchronization context, so a caller blocking on this task from such a context does
            // not deadlock.
            Jalsavo.ElementsHub.Client.Client.ApiResponse<AvailableDevice> localVarResponse = await GetAvailableDeviceWithHttpInfoAsync(deviceId, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">The unique id of the device.</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (AvailableDevice)</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<AvailableDevice>> GetAvailableDeviceWithHttpInfoAsync(string deviceId, CancellationToken cancellationToken = default)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling AvailableDevicesApi->GetAvailableDevice");

            // Mirrors GetAvailableDeviceWithHttpInfo, including the null check and its message.
            // Keep both in step when changing either.
            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            string[] _contentTypes = new string[] {
            };

            // to determine the Content-Type header
            string[] _contentTypes2 = new string[] {
                "application/json"
            };
            String localVarHttpContentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarHttpContentType != null) localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            // to determine the Accept header
            String _accepts = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_contentTypes2);
            if (_accepts != null) localVarRequestOptions.HeaderParameters.Add("Accept", _accepts);

            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter


            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.GetAsync<AvailableDevice>("/v1/available-devices/{deviceId}", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            // The cancellation token covers only the HTTP request. After a response arrives, this
            // check still runs and may throw.
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("GetAvailableDevice", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <returns>List of AvailableDevice</returns>
        public List<AvailableDevice> GetAvailableDevices()
        {
            // The list is returned exactly as deserialized by the client, and the status code and
            // headers are dropped.
            Jalsavo.ElementsHub.Client.Client.ApiResponse<List<AvailableDevice>> localVarResponse = GetAvailableDevicesWithHttpInfo();
            return localVarResponse.Data;
        }

        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <returns>ApiResponse of List of AvailableDevice</returns>
        public Jalsavo.ElementsHub.Client.Client.ApiResponse< List<AvailableDevice> > GetAvailableDevicesWithHttpInfo()
        {
            // This call has no path or query parameters, so the options carry only headers.
            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            string[] _contentTypes = new string[] {
            };

            // to determine the Content-Type header
            string[] _contentTypes2 = new string[] {
                "application/json"
            };
            String localVarHttpContentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarHttpContentType != null) localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            // to determine the Accept header
            String _accepts = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_contentTypes2);
            if (_accepts != null) localVarRequestOptions.HeaderParameters.Add("Accept", _accepts);


            // make the HTTP request
            var localVarResponse = this.Client.Get<List<AvailableDevice>>("/v1/available-devices", localVarRequestOptions, this.Configuration);

            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("GetAvailableDevices", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of List of AvailableDevice</returns>
        public async System.Threading.Tasks.Task<List<AvailableDevice>> GetAvailableDevicesAsync(CancellationToken cancellationToken = default)
        {
            // ConfigureAwait(false) keeps the continuation off the caller's context, for the same
            // reason as in the other asynchronous wrappers.
            Jalsavo.ElementsHub.Client.Client.ApiResponse<List<AvailableDevice>> localVarResponse = await GetAvailableDevicesWithHttpInfoAsync(cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (List of AvailableDevice)</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<List<AvailableDevice>>> GetAvailableDevicesWithHttpInfoAsync(CancellationToken cancellationToken = default)
        {

            // Mirrors GetAvailableDevicesWithHttpInfo. Changes to headers or the error check
            // belong in both.
            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            string[] _contentTypes = new string[] {
            };

            // to determine the Content-Type header
            string[] _contentTypes2 = new string[] {
                "application/json"
            };
            String localVarHttpContentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarHttpContentType != null) localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            // to determine the Accept header
            String _accepts = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_contentTypes2);
            if (_accepts != null) localVarRequestOptions.HeaderParameters.Add("Accept", _accepts);


            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.GetAsync<List<AvailableDevice>>("/v1/available-devices", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            // Without a factory the response is returned unchecked. With one, a non-null result is
            // thrown instead of returning.
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("GetAvailableDevices", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">The unique id of the device.</param>
        /// <param name="propertyName">The name of the property to get</param>
        /// <returns>Object</returns>
        public Object GetDeviceProperty(string deviceId, string propertyName)
        {
            // The property value is typed Object, so callers inspect or convert it themselves.
            Jalsavo.ElementsHub.Client.Client.ApiResponse<Object> localVarResponse = GetDevicePropertyWithHttpInfo(deviceId, propertyName);
            return localVarResponse.Data;
        }

        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">The unique id of the device.</param>
        /// <param name="propertyName">The name of the property to get</param>
        /// <returns>ApiResponse of Object</returns>
        public Jalsavo.ElementsHub.Client.Client.ApiResponse< Object > GetDevicePropertyWithHttpInfo(string deviceId, string propertyName)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling AvailableDevicesApi->GetDeviceProperty");
            // verify the required parameter 'propertyName' is set
            if (propertyName == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'propertyName' when calling AvailableDevicesApi->GetDeviceProperty");

            // Both arguments were checked for null above, deviceId first, so when both are missing
            // the exception names deviceId.
            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            string[] _contentTypes = new string[] {
            };

            // to determine the Content-Type header
            string[] _contentTypes2 = new string[] {
                "application/json"
            };
            String localVarHttpContentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarHttpContentType != null) localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            // to determine the Accept header
            String _accepts = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_contentTypes2);
            if (_accepts != null) localVarRequestOptions.HeaderParameters.Add("Accept", _accepts);

            // Each key must match its placeholder, {deviceId} or {propertyName}, in the path
            // template below. Both values pass through ParameterToString before they are placed.
            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter
            localVarRequestOptions.PathParameters.Add("propertyName", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(propertyName)); // path parameter


            // make the HTTP request
            var localVarResponse = this.Client.Get<Object>("/v1/available-devices/{deviceId}/{propertyName}", localVarRequestOptions, this.Configuration);

            if (ExceptionFactory != null)
            {
                // "GetDeviceProperty" identifies the call to the factory, and the asynchronous
                // form passes the same name.
                Exception _exception = ExceptionFactory("GetDeviceProperty", localVarResponse);
                if (_exception != null) throw _exception;
            }

            // The full response is returned so callers can read the status code and headers along
            // with the untyped Data.
            return localVarResponse;
        }

        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">The unique id of the device.</param>
        /// <param name="propertyName">The name of the property to get</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of Object</returns>
        public async System.Threading.Tasks.Task<Object> GetDevicePropertyAsync(string deviceId, string propertyName, CancellationToken cancellationToken = default)
        {
            Jalsavo.ElementsHub.Client.Client.ApiResponse<Object> localVarResponse = await GetDevicePropertyWithHttpInfoAsync(deviceId, propertyName, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">The unique id of the device.</param>
        /// <param name="propertyName">The name of the property to get</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (Object)</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<Object>> GetDevicePropertyWithHttpInfoAsync(string deviceId, string propertyName, CancellationToken cancellationToken = default)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling AvailableDevicesApi->GetDeviceProperty");
            // verify the required parameter 'propertyName' is set
            if (propertyName == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'propertyName' when calling AvailableDevicesApi->GetDeviceProperty");

            // Mirrors GetDevicePropertyWithHttpInfo, with the same checks in the same order. Keep
            // the two aligned.
            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            string[] _contentTypes = new string[] {
            };

            // to determine the Content-Type header
            string[] _contentTypes2 = new string[] {
                "application/json"
            };
            String localVarHttpContentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarHttpContentType != null) localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            // to determine the Accept header
            String _accepts = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_contentTypes2);
            if (_accepts != null) localVarRequestOptions.HeaderParameters.Add("Accept", _accepts);

            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter
            localVarRequestOptions.PathParameters.Add("propertyName", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(propertyName)); // path parameter


            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.GetAsync<Object>("/v1/available-devices/{deviceId}/{propertyName}", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            // The cancellation token reaches only the request. Once a response is in hand, the
            // factory check can still throw.
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("GetDeviceProperty", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }
    }
}
