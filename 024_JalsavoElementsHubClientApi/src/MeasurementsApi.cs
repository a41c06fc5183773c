using System;
using System.IO;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Jalsavo.ElementsHub.Client.Client;
using Jalsavo.ElementsHub.Client.Model;

namespace Jalsavo.ElementsHub.Client.Api
{
    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    public class MeasurementsApi : IDisposable, IMeasurementsApi, IMeasurementsApiSync, IApiAccessor, IMeasurementsApiAsync
    {
        /// <summary>
        /// Until a constructor replaces it, this factory returns null for every response, so no
        /// call would throw on its own.
        /// </summary>
        private Jalsavo.ElementsHub.Client.Client.ExceptionFactory _exceptionFactory = (name, response) => null;

        /// <summary>
        /// Initializes a new instance of the <see cref="MeasurementsApi"/> class
        /// using the default configuration.
        /// </summary>
        public MeasurementsApi() : this((string)null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MeasurementsApi"/> class
        /// using Configuration.Default and Configuration.Default.ApiClient
        /// specifying the base path as the default configuration
        /// </summary>
        public MeasurementsApi(string basePath)
        {
            // The ApiClient below takes its base path from the merged configuration, not from the
            // raw argument, so a null basePath still yields whatever the merge produces.
            this.Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(Jalsavo.ElementsHub.Client.Client.GlobalConfiguration.Instance, new Jalsavo.ElementsHub.Client.Client.Configuration { BasePath = basePath });
            // This client is created here, so Dispose releases it.
            this.ApiClient = new Jalsavo.ElementsHub.Client.Client.ApiClient(this.Configuration.BasePath);
            // The same ApiClient instance serves both synchronous and asynchronous calls.
            this.Client = this.ApiClient;
            this.AsynchronousClient = this.ApiClient;
            // Unlike the field's initial no-op factory, this factory is what turns failed
            // responses into thrown exceptions.
            this.ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MeasurementsApi"/> class
        /// using Configuration.Default and Configuration.Default.ApiClient
        /// </summary>
        /// <param name="configuration">An instance of Configuration.</param>
        /// <returns></returns>
        public MeasurementsApi(Jalsavo.ElementsHub.Client.Client.Configuration configuration)
        {
            // A null configuration is rejected before any merge or client construction takes
            // place.
            if (configuration == null) throw new ArgumentNullException("configuration");

            // The caller's configuration is merged with the global instance, and the merged result
            // becomes this.Configuration.
            this.Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(Jalsavo.ElementsHub.Client.Client.GlobalConfiguration.Instance, configuration);
            // The client is built from the merged base path, so it matches what GetBasePath later
            // reports.
            this.ApiClient = new Jalsavo.ElementsHub.Client.Client.ApiClient(this.Configuration.BasePath);
            this.Client = this.ApiClient;
            this.AsynchronousClient = this.ApiClient;
            ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MeasurementsApi"/> class
        /// using an existing HttpClient and the default base path.
        /// </summary>
        /// <param name="client">An instance of HttpClient.</param>
        /// <param name="handler">An optional instance of HttpClientHandler that is used by HttpClient.</param>
        public MeasurementsApi(HttpClient client, HttpClientHandler handler = null) : this(client, (string)null, handler)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MeasurementsApi"/> class
        /// using an existing HttpClient and the given base path.
        /// </summary>
        /// <param name="client">An instance of HttpClient.</param>
        /// <param name="basePath">The target service's base path in URL format.</param>
        /// <param name="handler">An optional instance of HttpClientHandler that is used by HttpClient.</param>
        public MeasurementsApi(HttpClient client, string basePath, HttpClientHandler handler = null)
        {
            // A null HttpClient is rejected before any configuration is merged.
            if (client == null) throw new ArgumentNullException("client");

            this.Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(Jalsavo.ElementsHub.Client.Client.GlobalConfiguration.Instance, new Jalsavo.ElementsHub.Client.Client.Configuration { BasePath = basePath });
            // The caller's HttpClient and optional handler are passed into the ApiClient that
            // Dispose later releases.
            this.ApiClient = new Jalsavo.ElementsHub.Client.Client.ApiClient(client, this.Configuration.BasePath, handler);
            this.Client = this.ApiClient;
            this.AsynchronousClient = this.ApiClient;
            this.ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MeasurementsApi"/> class
        /// using an existing HttpClient and a Configuration object.
        /// </summary>
        /// <param name="client">An instance of HttpClient.</param>
        /// <param name="configuration">An instance of Configuration.</param>
        /// <param name="handler">An optional instance of HttpClientHandler that is used by HttpClient.</param>
        public MeasurementsApi(HttpClient client, Jalsavo.ElementsHub.Client.Client.Configuration configuration, HttpClientHandler handler = null)
        {
            // The configuration is checked before the client, so when both are null the exception
            // names "configuration".
            if (configuration == null) throw new ArgumentNullException("configuration");
            if (client == null) throw new ArgumentNullException("client");

            this.Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(Jalsavo.ElementsHub.Client.Client.GlobalConfiguration.Instance, configuration);
            // The ApiClient wraps the supplied HttpClient and uses the base path from the merged
            // configuration.
            this.ApiClient = new Jalsavo.ElementsHub.Client.Client.ApiClient(client, this.Configuration.BasePath, handler);
            this.Client = this.ApiClient;
            this.AsynchronousClient = this.ApiClient;
            this.ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MeasurementsApi"/> class.
        /// using a Configuration object and client instance.
        /// </summary>
        /// <param name="client">The client interface for synchronous API access.</param>
        /// <param name="asyncClient">The client interface for asynchronous API access.</param>
        /// <param name="configuration">The configuration object.</param>
        public MeasurementsApi(ISynchronousClient client, IAsynchronousClient asyncClient, IReadableConfiguration configuration)
        {
            // All three arguments must be non-null; each is checked in turn and the first null one
            // is named in the exception.
            if (client == null) throw new ArgumentNullException("client");
            if (asyncClient == null) throw new ArgumentNullException("asyncClient");
            if (configuration == null) throw new ArgumentNullException("configuration");

            // This constructor never sets ApiClient, which stays null, so Dispose does nothing and
            // releases neither supplied client.
            this.Client = client;
            this.AsynchronousClient = asyncClient;
            // The configuration is used as given, without merging with the global instance.
            this.Configuration = configuration;
            this.ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Disposes resources if they were created by us
        /// </summary>
        public void Dispose()
        {
            // The null-conditional is needed because ApiClient is null when the instance was built
            // from client interfaces, or when it has been set to null later.
            this.ApiClient?.Dispose();
        }

        /// <summary>
        /// Gets the base path of the API client.
        /// </summary>
        /// <value>The base path</value>
        public String GetBasePath()
        {
            // This reads Configuration, not the client, so after Configuration or Client is
            // replaced the reported path can differ from the one requests use.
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
            // Every call site reads this property twice, once to test for null and once to invoke
            // it, so the multicast check runs twice per call.
            get
            {
                // A combined delegate is refused because invoking it would return only the last
                // handler's exception and drop the others.
                if (_exceptionFactory != null && _exceptionFactory.GetInvocationList().Length > 1)
                {
                    throw new InvalidOperationException("Multicast delegate for ExceptionFactory is unsupported.");
                }
                return _exceptionFactory;
            }
            // Null is accepted; with a null factory every call returns the response without any
            // error check.
            set { _exceptionFactory = value; }
        }

        /// <summary>
        /// Gets the default API client for making HTTP calls.
        /// </summary>
        /// <value>The default API client.</value>
        public Jalsavo.ElementsHub.Client.Client.ApiClient ApiClient { get; set; }

        /// <summary>
        /// Gets the ApiClient to make HTTP calls synchronously.
        /// </summary>
        public Jalsavo.ElementsHub.Client.Client.ISynchronousClient Client { get; set; }

        /// <summary>
        /// Gets the ApiClient to make HTTP calls asynchronously.
        /// </summary>
        public Jalsavo.ElementsHub.Client.Client.IAsynchronousClient AsynchronousClient { get; set; }

        /// <summary>
        /// Attempts to decode/parse a .rae file to the measurement results
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="file">Raw RAE measurement file as a multipart upload (optional)</param>
        /// <returns>DecodedMeasurementResponse</returns>
        public DecodedMeasurementResponse DecodeRaeFile(Jalsavo.ElementsHub.Client.Client.FileParameter file = default(Jalsavo.ElementsHub.Client.Client.FileParameter))
        {
            // Exceptions come only from the ExceptionFactory, so if it returns null for a failed
            // response, Data is handed back as received, possibly default.
            ApiResponse<DecodedMeasurementResponse> localVarResponse = DecodeRaeFileWithHttpInfo(file);
            return localVarResponse.Data;
        }

        /// <summary>
        /// Attempts to decode/parse a .rae file to the measurement results
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="file">Raw RAE measurement file as a multipart upload (optional)</param>
        /// <returns>ApiResponse of DecodedMeasurementResponse</returns>
        public ApiResponse<DecodedMeasurementResponse> DecodeRaeFileWithHttpInfo(Jalsavo.ElementsHub.Client.Client.FileParameter file = default(Jalsavo.ElementsHub.Client.Client.FileParameter))
        {
            // Options are built fresh for every call, so headers and parameters never carry over
            // between requests.
            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            string[] _contentTypes = new string[] {
                "multipart/form-data"
            };
            // The multipart content type is always offered, even when no file part is added below.
            string _contentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (_contentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", _contentType);

            // to determine the Accept header
            string[] _accepts = new string[] {
                "text/plain",
                "application/json",
                "text/json"
            };
            // Several Accept types are listed; the selection helper decides the header value, and
            // the header is added only if it returns one.
            var localVarAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarAccept);

            // With a null file no form part named "file" is added, and the request goes out with
            // only the headers.
            if (file != null)
                localVarRequestOptions.FileParameters.Add("file", file);

            // make the HTTP request
            var localVarResponse = this.Client.Post<DecodedMeasurementResponse>("/v1/measurements/decode", localVarRequestOptions, this.Configuration);
            // The name passed to the factory is the operation name, which is the same for the
            // synchronous and asynchronous variants.
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("DecodeRaeFile", localVarResponse);
                // A null result from the factory means the response is accepted as it stands.
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Attempts to decode/parse a .rae file to the measurement results
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="file">Raw RAE measurement file as a multipart upload (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of DecodedMeasurementResponse</returns>
        public async System.Threading.Tasks.Task<DecodedMeasurementResponse> DecodeRaeFileAsync(Jalsavo.ElementsHub.Client.Client.FileParameter file = default(Jalsavo.ElementsHub.Client.Client.FileParameter), System.Threading.CancellationToken cancellationToken = default(CancellationToken))
        {
            // ConfigureAwait(false) keeps the continuation off the caller's synchronization
            // context.
            ApiResponse<DecodedMeasurementResponse> localVarResponse = await DecodeRaeFileWithHttpInfoAsync(file, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <summary>
        /// Attempts to decode/parse a .rae file to the measurement results
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="file">Raw RAE measurement file as a multipart upload (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (DecodedMeasurementResponse)</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<DecodedMeasurementResponse>> DecodeRaeFileWithHttpInfoAsync(Jalsavo.ElementsHub.Client.Client.FileParameter file = default(Jalsavo.ElementsHub.Client.Client.FileParameter), System.Threading.CancellationToken cancellationToken = default(CancellationToken))
        {

            // This mirrors the synchronous variant step for step; only the transport call and
            // cancellation differ.
            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            string[] _contentTypes = new string[] {
                "multipart/form-data"
            };
            string _contentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (_contentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", _contentType);

            // to determine the Accept header
            string[] _accepts = new string[] {
                "text/plain",
                "application/json",
                "text/json"
            };
            var localVarAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarAccept);

            // A null file is skipped here too, so no "file" part is sent.
            if (file != null)
                localVarRequestOptions.FileParameters.Add("file", file);


            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.PostAsync<DecodedMeasurementResponse>("/v1/measurements/decode", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            // The factory name "DecodeRaeFile" matches the synchronous path, so one factory
            // handles both variants alike.
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("DecodeRaeFile", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Get available measurement triggers for a device
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">The device identifier</param>
        /// <returns>List&lt;DeviceCommandDefinition&gt;</returns>
        public List<DeviceCommandDefinition> GetAvailableMeasurementTriggers(string deviceId)
        {
            // Data is returned without checking whether the list is null or empty; that depends on
            // the response and the factory.
            ApiResponse<List<DeviceCommandDefinition>> localVarResponse = GetAvailableMeasurementTriggersWithHttpInfo(deviceId);
            return localVarResponse.Data;
        }

        /// <summary>
        /// Get available measurement triggers for a device
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">The device identifier</param>
        /// <returns>ApiResponse of List&lt;DeviceCommandDefinition&gt;</returns>
        public ApiResponse<List<DeviceCommandDefinition>> GetAvailableMeasurementTriggersWithHttpInfo(string deviceId)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling MeasurementsApi->GetAvailableMeasurementTriggers");

            // The deviceId was null-checked above; an empty string is not rejected and still
            // reaches the path parameter.
            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            string[] _contentTypes = new string[] {
            };
            // The content-type list is empty because a GET carries no body; the null check covers
            // the case where no type is selected.
            string _contentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (_contentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", _contentType);

            // to determine the Accept header
            string[] _accepts = new string[] {
                "application/json"
            };
            var localVarAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarAccept);

            // The value is stored under "deviceId" to fill the {deviceId} placeholder in the route
            // below, so the key must match that placeholder exactly.
            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter

            // make the HTTP request
            var localVarResponse = this.Client.Get<List<DeviceCommandDefinition>>("/v1/devices/{deviceId}/measurement-triggers", localVarRequestOptions, this.Configuration);
            // If the factory returns no exception, a failed response is returned to the caller as
            // it is.
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("GetAvailableMeasurementTriggers", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Get available measurement triggers for a device
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">The device identifier</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of List&lt;DeviceCommandDefinition&gt;</returns>
        public async System.Threading.Tasks.Task<List<DeviceCommandDefinition>> GetAvailableMeasurementTriggersAsync(string deviceId, System.Threading.CancellationToken cancellationToken = default(CancellationToken))
        {
            // The cancellation token is passed through unchanged to the transport call.
            ApiResponse<List<DeviceCommandDefinition>> localVarResponse = await GetAvailableMeasurementTriggersWithHttpInfoAsync(deviceId, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <summary>
        /// Get available measurement triggers for a device
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">The device identifier</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (List&lt;DeviceCommandDefinition&gt;)</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<List<DeviceCommandDefinition>>> GetAvailableMeasurementTriggersWithHttpInfoAsync(string deviceId, System.Threading.CancellationToken cancellationToken = default(CancellationToken))
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling MeasurementsApi->GetAvailableMeasurementTriggers");

            // The steps repeat the synchronous version so that both variants send identical
            // requests.
            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            string[] _contentTypes = new string[] {
            };
            string _contentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (_contentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", _contentType);

            // to determine the Accept header
            string[] _accepts = new string[] {
                "application/json"
            };
            var localVarAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarAccept);

            // The key must match the {deviceId} placeholder in the route used below.
            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.GetAsync<List<DeviceCommandDefinition>>("/v1/devices/{deviceId}/measurement-triggers", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("GetAvailableMeasurementTriggers", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Get list of measurement profiles configured for a device
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">The device identifier</param>
        /// <returns>List&lt;MeasurementProfile&gt;</returns>
        public List<MeasurementProfile> GetMeasurementProfiles(string deviceId)
        {
            // The profile list is returned as received; no filtering or ordering is applied here.
            ApiResponse<List<MeasurementProfile>> localVarResponse = GetMeasurementProfilesWithHttpInfo(deviceId);
            return localVarResponse.Data;
        }

        /// <summary>
        /// Get list of measurement profiles configured for a device
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">The device identifier</param>
        /// <returns>ApiResponse of List&lt;MeasurementProfile&gt;</returns>
        public ApiResponse<List<MeasurementProfile>> GetMeasurementProfilesWithHttpInfo(string deviceId)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling MeasurementsApi->GetMeasurementProfiles");

            // The same null check on deviceId as in the other device calls runs before any options
            // are built.
            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            string[] _contentTypes = new string[] {
            };
            string _contentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (_contentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", _contentType);

            // to determine the Accept header
            string[] _accepts = new string[] {
                "application/json"
            };
            var localVarAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarAccept);

            // The key "deviceId" has to stay in step with the route template's placeholder.
            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter

            // make the HTTP request
            var localVarResponse = this.Client.Get<List<MeasurementProfile>>("/v1/devices/{deviceId}/measurement-profiles", localVarRequestOptions, this.Configuration);
            // The operation name passed to the factory is "GetMeasurementProfiles" for both
            // variants.
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("GetMeasurementProfiles", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Get list of measurement profiles configured for a device
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">The device identifier</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of List&lt;MeasurementProfile&gt;</returns>
        public async System.Threading.Tasks.Task<List<MeasurementProfile>> GetMeasurementProfilesAsync(string deviceId, System.Threading.CancellationToken cancellationToken = default(CancellationToken))
        {
            ApiResponse<List<MeasurementProfile>> localVarResponse = await GetMeasurementProfilesWithHttpInfoAsync(deviceId, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <summary>
        /// Get list of measurement profiles configured for a device
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">The device identifier</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (List&lt;MeasurementProfile&gt;)</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<List<MeasurementProfile>>> GetMeasurementProfilesWithHttpInfoAsync(string deviceId, System.Threading.CancellationToken cancellationToken = default(CancellationToken))
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling MeasurementsApi->GetMeasurementProfiles");

            // This mirrors the synchronous request exactly, apart from cancellation support.
            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            string[] _contentTypes = new string[] {
            };
            string _contentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (_contentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", _contentType);

            // to determine the Accept header
            string[] _accepts = new string[] {
                "application/json"
            };
            var localVarAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarAccept);

            // The key "deviceId" must keep matching the {deviceId} segment of the route.
            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.GetAsync<List<MeasurementProfile>>("/v1/devices/{deviceId}/measurement-profiles", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("GetMeasurementProfiles", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Stream real-time measurements via Server-Sent Events (SSE)
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <remarks>
        /// Returns a Server-Sent Events (SSE) stream of measurements as they are captured.   **Note:** This endpoint is currently marked as &#39;not fully implemented&#39; in the API, although it is available for testing.
        /// </remarks>
        /// <param name="deviceId">The device identifier</param>
        /// <returns></returns>
        public void StreamMeasurements(string deviceId)
        {
            // The response is discarded, so callers of this overload see only thrown exceptions
            // and nothing of the stream.
            StreamMeasurementsWithHttpInfo(deviceId);
        }

        /// <summary>
        /// Stream real-time measurements via Server-Sent Events (SSE)
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <remarks>
        /// Returns a Server-Sent Events (SSE) stream of measurements as they are captured.   **Note:** This endpoint is currently marked as &#39;not fully implemented&#39; in the API, although it is available for testing.
        /// </remarks>
        /// <param name="deviceId">The device identifier</param>
        /// <returns>ApiResponse of Object(void)</returns>
        public Jalsavo.ElementsHub.Client.Client.ApiResponse<object> StreamMeasurementsWithHttpInfo(string deviceId)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling MeasurementsApi->StreamMeasurements");

            // Only the non-null check is applied to deviceId before the request is built.
            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            string[] _contentTypes = new string[] {
            };
            string _contentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (_contentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", _contentType);

            // to determine the Accept header
            string[] _accepts = new string[] {
                "text/event-stream"
            };
            // text/event-stream is the only Accept type offered for this route.
            var localVarAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarAccept);

            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter

            // make the HTTP request
            var localVarResponse = this.Client.Get<object>("/v1/devices/{deviceId}/measurements/stream", localVarRequestOptions, this.Configuration);
            if (ExceptionFactory != null)
            {
                // Errors are raised under the name "StreamMeasurements" for both variants.
                Exception _exception = ExceptionFactory("StreamMeasurements", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Stream real-time measurements via Server-Sent Events (SSE)
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <remarks>
        /// Returns a Server-Sent Events (SSE) stream of measurements as they are captured.   **Note:** This endpoint is currently marked as &#39;not fully implemented&#39; in the API, although it is available for testing.
        /// </remarks>
        /// <param name="deviceId">The device identifier</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of void</returns>
        public async System.Threading.Tasks.Task StreamMeasurementsAsync(string deviceId, System.Threading.CancellationToken cancellationToken = default(CancellationToken))
        {
            // The ApiResponse is awaited and then dropped, so failures surface only as exceptions.
            await StreamMeasurementsWithHttpInfoAsync(deviceId, cancellationToken).ConfigureAwait(false);

        }

        /// <summary>
        /// Stream real-time measurements via Server-Sent Events (SSE)
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <remarks>
        /// Returns a Server-Sent Events (SSE) stream of measurements as they are captured.   **Note:** This endpoint is currently marked as &#39;not fully implemented&#39; in the API, although it is available for testing.
        /// </remarks>
        /// <param name="deviceId">The device identifier</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<object>> StreamMeasurementsWithHttpInfoAsync(string deviceId, System.Threading.CancellationToken cancellationToken = default(CancellationToken))
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling MeasurementsApi->StreamMeasurements");

            // This is the same request as the synchronous stream call, plus a cancellation token.
            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            string[] _contentTypes = new string[] {
            };
            string _contentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (_contentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", _contentType);

            // to determine the Accept header
            string[] _accepts = new string[] {
                "text/event-stream"
            };
            var localVarAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarAccept);

            // The key "deviceId" must match the placeholder in the stream route.
            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.GetAsync<object>("/v1/devices/{deviceId}/measurements/stream", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("StreamMeasurements", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Trigger a measurement on a device
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">The device identifier</param>
        /// <param name="triggerMeasurementRequest">ProfileName: The name of the specific sample to run. If multiple modalities use the same profile name, you can use \&quot;Modality.ProfileName\&quot; to disambiguate.          IncludeValue: Default value is false. When false, the response contains a RAE file.          When true, and the device supports value return, the response contains the calculated measurement.         TimeoutMs: Default value is 10s (10000ms). In some cases, 60s (60000ms) may need to be set  - e.g. Tristivision profiles are notoriously slow. (optional)</param>
        /// <returns>FileParameter</returns>
        public Jalsavo.ElementsHub.Client.Client.FileParameter TriggerMeasurement(string deviceId, TriggerMeasurementRequest triggerMeasurementRequest = default(TriggerMeasurementRequest))
        {
            // The result is a FileParameter whatever the request's options; how a value-style
            // response maps onto it is left to the client's deserializer.
            ApiResponse<Jalsavo.ElementsHub.Client.Client.FileParameter> localVarResponse = TriggerMeasurementWithHttpInfo(deviceId, triggerMeasurementRequest);
            return localVarResponse.Data;
        }

        /// <summary>
        /// Trigger a measurement on a device
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">The device identifier</param>
        /// <param name="triggerMeasurementRequest">ProfileName: The name of the specific sample to run. If multiple modalities use the same profile name, you can use \&quot;Modality.ProfileName\&quot; to disambiguate.          IncludeValue: Default value is false. When false, the response contains a RAE file.          When true, and the device supports value return, the response contains the calculated measurement.         TimeoutMs: Default value is 10s (10000ms). In some cases, 60s (60000ms) may need to be set  - e.g. Tristivision profiles are notoriously slow. (optional)</param>
        /// <returns>ApiResponse of FileParameter</returns>
        public ApiResponse<Jalsavo.ElementsHub.Client.Client.FileParameter> TriggerMeasurementWithHttpInfo(string deviceId, TriggerMeasurementRequest triggerMeasurementRequest = default(TriggerMeasurementRequest))
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling MeasurementsApi->TriggerMeasurement");

            // The deviceId was checked above; triggerMeasurementRequest may be null and is not
            // checked.
            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            // JSON content types are offered because the request object is sent as the body.
            string[] _contentTypes = new string[] {
                "application/json",
                "text/json",
                "application/*+json"
            };
            string _contentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (_contentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", _contentType);

            // to determine the Accept header
            string[] _accepts = new string[] {
                "application/octet-stream",
                "application/json"
            };
            var localVarAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarAccept);

            // The path key must match {deviceId} in the route; this POST route is the same one the
            // trigger-list GET uses.
            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter
            // A null request is assigned as is, so the body then depends on how the client
            // serializes null data.
            localVarRequestOptions.Data = triggerMeasurementRequest;

            // make the HTTP request
            var localVarResponse = this.Client.Post<Jalsavo.ElementsHub.Client.Client.FileParameter>("/v1/devices/{deviceId}/measurement-triggers", localVarRequestOptions, this.Configuration);
            // With a null factory, any HTTP failure is returned in the response instead of thrown.
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("TriggerMeasurement", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Trigger a measurement on a device
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">The device identifier</param>
        /// <param name="triggerMeasurementRequest">ProfileName: The name of the specific sample to run. If multiple modalities use the same profile name, you can use \&quot;Modality.ProfileName\&quot; to disambiguate.          IncludeValue: Default value is false. When false, the response contains a RAE file.          When true, and the device supports value return, the response contains the calculated measurement.         TimeoutMs: Default value is 10s (10000ms). In some cases, 60s (60000ms) may need to be set  - e.g. Tristivision profiles are notoriously slow. (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of FileParameter</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.FileParameter> TriggerMeasurementAsync(string deviceId, TriggerMeasurementRequest triggerMeasurementRequest = default(TriggerMeasurementRequest), System.Threading.CancellationToken cancellationToken = default(CancellationToken))
        {
            // The cancellation token reaches the transport call and does not change the request's
            // own timeout setting.
            ApiResponse<Jalsavo.ElementsHub.Client.Client.FileParameter> localVarResponse = await TriggerMeasurementWithHttpInfoAsync(deviceId, triggerMeasurementRequest, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <summary>
        /// Trigger a measurement on a device
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="deviceId">The device identifier</param>
        /// <param name="triggerMeasurementRequest">ProfileName: The name of the specific sample to run. If multiple modalities use the same profile name, you can use \&quot;Modality.ProfileName\&quot; to disambiguate.          IncludeValue: Default value is false. When false, the response contains a RAE file.          When true, and the device supports value return, the response contains the calculated measurement.         TimeoutMs: Default value is 10s (10000ms). In some cases, 60s (60000ms) may need to be set  - e.g. Tristivision profiles are notoriously slow. (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (FileParameter)</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Client.FileParameter>> TriggerMeasurementWithHttpInfoAsync(string deviceId, TriggerMeasurementRequest triggerMeasurementRequest = default(TriggerMeasurementRequest), System.Threading.CancellationToken cancellationToken = default(CancellationToken))
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling MeasurementsApi->TriggerMeasurement");

            // This mirrors the synchronous trigger request; only the transport call and the
            // cancellation token differ.
            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            string[] _contentTypes = new string[] {
                "application/json",
                "text/json",
                "application/*+json"
            };
            string _contentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (_contentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", _contentType);

            // to determine the Accept header
            string[] _accepts = new string[] {
                "application/octet-stream",
                "application/json"
            };
            var localVarAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarAccept);

            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter
            // As in the synchronous path, a null request object is passed through unchanged as the
            // body.
            localVarRequestOptions.Data = triggerMeasurementRequest;

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.PostAsync<Jalsavo.ElementsHub.Client.Client.FileParameter>("/v1/devices/{deviceId}/measurement-triggers", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            // Errors are reported under the name "TriggerMeasurement", the same as in the
            // synchronous path.
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("TriggerMeasurement", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

    }
}
