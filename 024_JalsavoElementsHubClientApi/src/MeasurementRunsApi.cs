using System;
using System.Collections.Generic;
using Jalsavo.ElementsHub.Client.Client;
using Jalsavo.ElementsHub.Client.Model;

namespace Jalsavo.ElementsHub.Client.Api
{
    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    public class MeasurementRunsApi : IDisposable, IMeasurementRunsApi, IMeasurementRunsApiSync, Jalsavo.ElementsHub.Client.Client.IApiAccessor, IMeasurementRunsApiAsync
    {
        /// <summary>
        /// The initial factory returns null for every response, so no exception is raised from
        /// responses until a constructor or caller assigns another factory. Every constructor shown
        /// replaces it with the default factory from Configuration.
        /// </summary>
        private Jalsavo.ElementsHub.Client.Client.ExceptionFactory _exceptionFactory = (name, response) => null;

        /// <summary>
        /// Initializes a new instance of the <see cref="MeasurementRunsApi"/> class
        /// </summary>
        public MeasurementRunsApi() : this((string)null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MeasurementRunsApi"/> class
        /// using Configuration.MergeConfigurations(GlobalConfiguration.Instance, new Configuration(basePath))
        /// </summary>
        /// <param name="basePath">The base path</param>
        public MeasurementRunsApi(string? basePath)
        {
            // The caller's settings are merged over GlobalConfiguration.Instance. A null basePath
            // is allowed here, and the merged result decides the base path the ApiClient is built
            // with.
            this.Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(
                GlobalConfiguration.Instance,
                new Jalsavo.ElementsHub.Client.Client.Configuration { BasePath = basePath }
            );
            // One ApiClient instance serves both the synchronous and the asynchronous interface,
            // and this object owns it (see Dispose).
            this.ApiClient = new Jalsavo.ElementsHub.Client.Client.ApiClient(this.Configuration.BasePath);
            this.Client = this.ApiClient;
            this.AsynchronousClient = this.ApiClient;
            // Without this assignment the null-returning initial factory would let error responses
            // come back as ordinary results.
            this.ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MeasurementRunsApi"/> class
        /// </summary>
        public MeasurementRunsApi(Jalsavo.ElementsHub.Client.Client.Configuration configuration)
        {
            // This check runs before merging because MergeConfigurations receives the argument
            // directly.
            if (configuration == null) throw new ArgumentNullException("configuration");

            // Settings in the given configuration are layered over the global instance, so values
            // it leaves unset come from GlobalConfiguration.
            this.Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(
                GlobalConfiguration.Instance,
                configuration
            );
            // The ApiClient is built from the merged base path, not from configuration.BasePath
            // alone.
            this.ApiClient = new Jalsavo.ElementsHub.Client.Client.ApiClient(this.Configuration.BasePath);
            this.Client = this.ApiClient;
            this.AsynchronousClient = this.ApiClient;
            this.ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MeasurementRunsApi"/> class
        /// allowing a HttpClient to be injected
        /// </summary>
        public MeasurementRunsApi(System.Net.Http.HttpClient client, System.Net.Http.HttpClientHandler? handler = null) : this(client, (string)null, handler)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MeasurementRunsApi"/> class
        /// allowing a HttpClient, basePath to be injected
        /// </summary>
        public MeasurementRunsApi(System.Net.Http.HttpClient client, string? basePath, System.Net.Http.HttpClientHandler? handler = null)
        {
            // A null HttpClient is rejected here, before any configuration work. The handler may
            // be null and is passed on unchanged.
            if (client == null) throw new ArgumentNullException("client");

            this.Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(
                GlobalConfiguration.Instance,
                new Jalsavo.ElementsHub.Client.Client.Configuration { BasePath = basePath }
            );
            // The injected HttpClient is wrapped by an ApiClient that Dispose later disposes.
            this.ApiClient = new Jalsavo.ElementsHub.Client.Client.ApiClient(client, this.Configuration.BasePath, handler);
            this.Client = this.ApiClient;
            this.AsynchronousClient = this.ApiClient;
            this.ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MeasurementRunsApi"/> class
        /// allowing a HttpClient, Configuration to be injected
        /// </summary>
        public MeasurementRunsApi(System.Net.Http.HttpClient client, Jalsavo.ElementsHub.Client.Client.Configuration configuration, System.Net.Http.HttpClientHandler? handler = null)
        {
            // Configuration is checked before client, so when both are null the exception names
            // configuration.
            if (configuration == null) throw new ArgumentNullException("configuration");
            if (client == null) throw new ArgumentNullException("client");

            this.Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(
                GlobalConfiguration.Instance,
                configuration
            );
            // As with the basePath overload, the wrapping ApiClient is owned by this instance and
            // disposed in Dispose.
            this.ApiClient = new Jalsavo.ElementsHub.Client.Client.ApiClient(client, this.Configuration.BasePath, handler);
            this.Client = this.ApiClient;
            this.AsynchronousClient = this.ApiClient;
            this.ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MeasurementRunsApi"/> class
        /// using a Configuration object and client instance.
        /// </summary>
        /// <param name="client">The client interface for synchronous API access.</param>
        /// <param name="asyncClient">The client interface for asynchronous API access.</param>
        /// <param name="configuration">The configuration object.</param>
        public MeasurementRunsApi(Jalsavo.ElementsHub.Client.Client.ISynchronousClient client, Jalsavo.ElementsHub.Client.Client.IAsynchronousClient asyncClient, Jalsavo.ElementsHub.Client.Client.IReadableConfiguration configuration)
        {
            // All three arguments are required. This is the only constructor that takes the
            // configuration as given, without merging it over GlobalConfiguration.Instance.
            if (client == null) throw new ArgumentNullException("client");
            if (asyncClient == null) throw new ArgumentNullException("asyncClient");
            if (configuration == null) throw new ArgumentNullException("configuration");

            // This constructor never sets ApiClient, so Dispose releases nothing. The caller keeps
            // ownership of both injected clients and must dispose them.
            this.Client = client;
            this.AsynchronousClient = asyncClient;
            this.Configuration = configuration;
            // The default factory is assigned even when custom clients are injected, so error
            // responses are still turned into exceptions.
            this.ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Disposes resources if they were created by us
        /// </summary>
        public void Dispose()
        {
            // ApiClient is null when the instance was built from injected ISynchronousClient and
            // IAsynchronousClient, hence the null-conditional call. Only a client created by one
            // of the other constructors, or assigned later, is disposed here. An injected
            // HttpClient passed to ApiClient may still be disposed along with it, depending on
            // ApiClient.
            this.ApiClient?.Dispose();
        }

        /// <summary>
        /// Holds the ApiClient if created
        /// </summary>
        public Jalsavo.ElementsHub.Client.Client.ApiClient? ApiClient { get; set; } = null;

        /// <summary>
        /// Gets or sets an instance of an ApiClient for asynchronous invocation.
        /// </summary>
        public Jalsavo.ElementsHub.Client.Client.IAsynchronousClient AsynchronousClient { get; set; }

        /// <summary>
        /// Gets or sets an instance of an ApiClient for synchronous invocation.
        /// </summary>
        public Jalsavo.ElementsHub.Client.Client.ISynchronousClient Client { get; set; }

        /// <summary>
        /// Gets the base path of the API client.
        /// </summary>
        /// <value>The base path</value>
        public String GetBasePath()
        {
            // The base path comes from Configuration, not from the ApiClient. If Configuration is
            // replaced after construction, this reports the new path while an ApiClient created in
            // the constructor keeps the one it was built with.
            return this.Configuration.BasePath;
        }

        /// <summary>
        /// Gets or sets the configuration object
        /// </summary>
        /// <value>An instance of the IReadableConfiguration</value>
        public Jalsavo.ElementsHub.Client.Client.IReadableConfiguration Configuration { get; set; }

        /// <summary>
        /// Provides a factory method hook for the creation of exceptions.
        /// </summary>
        public Jalsavo.ElementsHub.Client.Client.ExceptionFactory ExceptionFactory
        {
            get
            {
                // The getter refuses a multicast delegate because each call site invokes the
                // factory once and expects a single exception or null back. Every API method reads
                // this property twice, once for the null check and once to invoke it, so a
                // multicast value makes each call throw InvalidOperationException after the HTTP
                // request has already been sent.
                if (_exceptionFactory != null && _exceptionFactory.GetInvocationList().Length > 1)
                {
                    throw new InvalidOperationException("Multicast delegate for ExceptionFactory is unsupported.");
                }
                return _exceptionFactory;
            }
            set { _exceptionFactory = value; }
        }

        /// <summary>
        /// Acknowledges delivery of a batch.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <returns>bool</returns>
        public bool ConfirmMeasurementRunDelivery(string deviceId, string runId, long sequence)
        {
            // This method returns only Data. Status code and headers are dropped, so callers that
            // need to tell an empty body from a false result should use the WithHttpInfo variant.
            Jalsavo.ElementsHub.Client.Client.ApiResponse<bool> localVarResponse = ConfirmMeasurementRunDeliveryWithHttpInfo(deviceId, runId, sequence);
            // If the factory returned null for an error response, Data holds whatever the client
            // deserialized, which for bool may be false rather than an exception.
            return localVarResponse.Data;
        }

        /// <summary>
        /// Acknowledges delivery of a batch.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <returns>ApiResponse of bool</returns>
        public Jalsavo.ElementsHub.Client.Client.ApiResponse<bool> ConfirmMeasurementRunDeliveryWithHttpInfo(string deviceId, string runId, long sequence)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling MeasurementRunsApi->ConfirmMeasurementRunDelivery");
            // verify the required parameter 'runId' is set
            if (runId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'runId' when calling MeasurementRunsApi->ConfirmMeasurementRunDelivery");

            // A fresh RequestOptions is used per call, so header and path dictionaries are never
            // shared between requests.
            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            // The list is empty because DELETE carries no body. SelectHeaderContentType may then
            // return null, which the next line guards against.
            String[] _contentTypes = new String[] {
            };

            // to determine the Accept header
            String?[] _accepts = new String[] {
                    "application/json"
                };

            // to determine the Content-Type header
            String localVarHttpContentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            // Content-Type is added only when one was selected, so body-less requests send no
            // Content-Type header.
            if (localVarHttpContentType != null) localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            String? localVarHttpHeaderAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            // Accept is added only when SelectHeaderAccept produced a value. The Add would throw
            // if the same key were added twice, which cannot happen on a fresh RequestOptions.
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter
            localVarRequestOptions.PathParameters.Add("runId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(runId)); // path parameter
            // The sequence is a long and is formatted through ParameterToString like the string
            // identifiers. Any value, including zero or a negative number, is sent as is, with no
            // range check.
            localVarRequestOptions.PathParameters.Add("sequence", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(sequence)); // path parameter

            // make the HTTP request
            var localVarResponse = this.Client.Delete<bool>("/v1/devices/{deviceId}/measurement-runs/{runId}/deliveries/{sequence}", localVarRequestOptions, this.Configuration);
            if (ExceptionFactory != null)
            {
                // The factory runs only after the request has completed. For DELETE and POST calls
                // the server has already received the request when an exception is thrown here, so
                // a retry by the caller repeats it.
                Exception? exception = ExceptionFactory("ConfirmMeasurementRunDelivery", localVarResponse);
                if (exception != null) throw exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Acknowledges delivery of a batch.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of bool</returns>
        public async System.Threading.Tasks.Task<bool> ConfirmMeasurementRunDeliveryAsync(string deviceId, string runId, long sequence, System.Threading.CancellationToken cancellationToken = default)
        {
            // ConfigureAwait(false) keeps the continuation off the caller's synchronization
            // context, so blocking on this task from a UI thread does not deadlock on the return.
            Jalsavo.ElementsHub.Client.Client.ApiResponse<bool> localVarResponse = await ConfirmMeasurementRunDeliveryWithHttpInfoAsync(deviceId, runId, sequence, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <summary>
        /// Acknowledges delivery of a batch.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (bool)</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<bool>> ConfirmMeasurementRunDeliveryWithHttpInfoAsync(string deviceId, string runId, long sequence, System.Threading.CancellationToken cancellationToken = default)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling MeasurementRunsApi->ConfirmMeasurementRunDelivery");
            // verify the required parameter 'runId' is set
            if (runId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'runId' when calling MeasurementRunsApi->ConfirmMeasurementRunDelivery");

            // A new RequestOptions per call keeps concurrent async calls on one instance from
            // sharing headers or path values.
            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            String[] _contentTypes = new String[] {
            };

            // to determine the Accept header
            String?[] _accepts = new String[] {
                    "application/json"
                };

            // to determine the Content-Type header
            String localVarHttpContentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarHttpContentType != null) localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            String? localVarHttpHeaderAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter
            localVarRequestOptions.PathParameters.Add("runId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(runId)); // path parameter
            // This must match the {sequence} placeholder in the template below, or the path is
            // sent with the placeholder unreplaced.
            localVarRequestOptions.PathParameters.Add("sequence", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(sequence)); // path parameter

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.DeleteAsync<bool>("/v1/devices/{deviceId}/measurement-runs/{runId}/deliveries/{sequence}", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                // The factory is consulted after the DELETE has been sent. A thrown exception does
                // not mean the confirmation never reached the server, so callers that retry should
                // tolerate confirming the same sequence twice.
                Exception? exception = ExceptionFactory("ConfirmMeasurementRunDelivery", localVarResponse);
                if (exception != null) throw exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Returns the run status.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <returns>MeasurementRunStatus</returns>
        public Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus GetMeasurementRun(string deviceId, string runId)
        {
            // This returns the deserialized status only. Use the WithHttpInfo variant to see
            // status code and headers.
            Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus> localVarResponse = GetMeasurementRunWithHttpInfo(deviceId, runId);
            return localVarResponse.Data;
        }

        /// <summary>
        /// Returns the run status.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <returns>ApiResponse of MeasurementRunStatus</returns>
        public Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus> GetMeasurementRunWithHttpInfo(string deviceId, string runId)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling MeasurementRunsApi->GetMeasurementRun");
            // verify the required parameter 'runId' is set
            if (runId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'runId' when calling MeasurementRunsApi->GetMeasurementRun");

            // A GET without a body, so the content-type list below stays empty.
            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            String[] _contentTypes = new String[] {
            };

            // to determine the Accept header
            String?[] _accepts = new String[] {
                    "application/json"
                };

            // to determine the Content-Type header
            String localVarHttpContentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarHttpContentType != null) localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            String? localVarHttpHeaderAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            // The names passed here must equal the placeholders in the path template. A mismatch
            // leaves the literal braces in the URL.
            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter
            localVarRequestOptions.PathParameters.Add("runId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(runId)); // path parameter

            // make the HTTP request
            var localVarResponse = this.Client.Get<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus>("/v1/devices/{deviceId}/measurement-runs/{runId}", localVarRequestOptions, this.Configuration);
            if (ExceptionFactory != null)
            {
                Exception? exception = ExceptionFactory("GetMeasurementRun", localVarResponse);
                if (exception != null) throw exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Returns the run status.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of MeasurementRunStatus</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus> GetMeasurementRunAsync(string deviceId, string runId, System.Threading.CancellationToken cancellationToken = default)
        {
            // The continuation runs without the captured context because of ConfigureAwait(false).
            Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus> localVarResponse = await GetMeasurementRunWithHttpInfoAsync(deviceId, runId, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <summary>
        /// Returns the run status.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (MeasurementRunStatus)</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus>> GetMeasurementRunWithHttpInfoAsync(string deviceId, string runId, System.Threading.CancellationToken cancellationToken = default)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling MeasurementRunsApi->GetMeasurementRun");
            // verify the required parameter 'runId' is set
            if (runId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'runId' when calling MeasurementRunsApi->GetMeasurementRun");

            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            String[] _contentTypes = new String[] {
            };

            // to determine the Accept header
            String?[] _accepts = new String[] {
                    "application/json"
                };

            // to determine the Content-Type header
            String localVarHttpContentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarHttpContentType != null) localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            String? localVarHttpHeaderAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter
            localVarRequestOptions.PathParameters.Add("runId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(runId)); // path parameter

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.GetAsync<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus>("/v1/devices/{deviceId}/measurement-runs/{runId}", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                Exception? exception = ExceptionFactory("GetMeasurementRun", localVarResponse);
                if (exception != null) throw exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Returns pending delivery sequences.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <returns>List&lt;long&gt;</returns>
        public List<long> GetMeasurementRunDeliveries(string deviceId, string runId)
        {
            // The list holds the sequences still awaiting confirmation. Each value is what
            // GetMeasurementRunDelivery and ConfirmMeasurementRunDelivery take as their sequence
            // argument.
            Jalsavo.ElementsHub.Client.Client.ApiResponse<List<long>> localVarResponse = GetMeasurementRunDeliveriesWithHttpInfo(deviceId, runId);
            // An empty list is returned as is. Whether the server sends an empty array or no body
            // decides whether callers see an empty list or null here.
            return localVarResponse.Data;
        }

        /// <summary>
        /// Returns pending delivery sequences.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <returns>ApiResponse of List&lt;long&gt;</returns>
        public Jalsavo.ElementsHub.Client.Client.ApiResponse<List<long>> GetMeasurementRunDeliveriesWithHttpInfo(string deviceId, string runId)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling MeasurementRunsApi->GetMeasurementRunDeliveries");
            // verify the required parameter 'runId' is set
            if (runId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'runId' when calling MeasurementRunsApi->GetMeasurementRunDeliveries");

            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            String[] _contentTypes = new String[] {
            };

            // to determine the Accept header
            String?[] _accepts = new String[] {
                    "application/json"
                };

            // to determine the Content-Type header
            String localVarHttpContentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarHttpContentType != null) localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            String? localVarHttpHeaderAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter
            localVarRequestOptions.PathParameters.Add("runId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(runId)); // path parameter

            // make the HTTP request
            var localVarResponse = this.Client.Get<List<long>>("/v1/devices/{deviceId}/measurement-runs/{runId}/deliveries", localVarRequestOptions, this.Configuration);
            if (ExceptionFactory != null)
            {
                Exception? exception = ExceptionFactory("GetMeasurementRunDeliveries", localVarResponse);
                if (exception != null) throw exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Returns pending delivery sequences.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of List&lt;long&gt;</returns>
        public async System.Threading.Tasks.Task<List<long>> GetMeasurementRunDeliveriesAsync(string deviceId, string runId, System.Threading.CancellationToken cancellationToken = default)
        {
            // ConfigureAwait(false) as in the other async wrappers.
            Jalsavo.ElementsHub.Client.Client.ApiResponse<List<long>> localVarResponse = await GetMeasurementRunDeliveriesWithHttpInfoAsync(deviceId, runId, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <summary>
        /// Returns pending delivery sequences.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (List&lt;long&gt;)</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<List<long>>> GetMeasurementRunDeliveriesWithHttpInfoAsync(string deviceId, string runId, System.Threading.CancellationToken cancellationToken = default)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling MeasurementRunsApi->GetMeasurementRunDeliveries");
            // verify the required parameter 'runId' is set
            if (runId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'runId' when calling MeasurementRunsApi->GetMeasurementRunDeliveries");

            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            String[] _contentTypes = new String[] {
            };

            // to determine the Accept header
            String?[] _accepts = new String[] {
                    "application/json"
                };

            // to determine the Content-Type header
            String localVarHttpContentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarHttpContentType != null) localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            String? localVarHttpHeaderAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter
            localVarRequestOptions.PathParameters.Add("runId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(runId)); // path parameter

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.GetAsync<List<long>>("/v1/devices/{deviceId}/measurement-runs/{runId}/deliveries", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                Exception? exception = ExceptionFactory("GetMeasurementRunDeliveries", localVarResponse);
                if (exception != null) throw exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Downloads one measurement batch.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <returns>FileParameter</returns>
        public Jalsavo.ElementsHub.Client.Client.FileParameter GetMeasurementRunDelivery(string deviceId, string runId, long sequence)
        {
            // The batch comes back as a FileParameter rather than a parsed model, because the
            // endpoint is asked for octet-stream data.
            Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Client.FileParameter> localVarResponse = GetMeasurementRunDeliveryWithHttpInfo(deviceId, runId, sequence);
            // Only the file content is returned. Headers such as the content type of the batch are
            // available through the WithHttpInfo variant.
            return localVarResponse.Data;
        }

        /// <summary>
        /// Downloads one measurement batch.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <returns>ApiResponse of FileParameter</returns>
        public Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Client.FileParameter> GetMeasurementRunDeliveryWithHttpInfo(string deviceId, string runId, long sequence)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling MeasurementRunsApi->GetMeasurementRunDelivery");
            // verify the required parameter 'runId' is set
            if (runId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'runId' when calling MeasurementRunsApi->GetMeasurementRunDelivery");

            // A fresh RequestOptions per download, with no body.
            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            String[] _contentTypes = new String[] {
            };

            // to determine the Accept header
            String?[] _accepts = new String[] {
                    "application/octet-stream",
                    "application/json"
                };

            // to determine the Content-Type header
            String localVarHttpContentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarHttpContentType != null) localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            String? localVarHttpHeaderAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter
            localVarRequestOptions.PathParameters.Add("runId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(runId)); // path parameter
            // The sequence should be one listed by GetMeasurementRunDeliveries. No check is made
            // here.
            localVarRequestOptions.PathParameters.Add("sequence", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(sequence)); // path parameter

            // make the HTTP request
            var localVarResponse = this.Client.Get<Jalsavo.ElementsHub.Client.Client.FileParameter>("/v1/devices/{deviceId}/measurement-runs/{runId}/deliveries/{sequence}", localVarRequestOptions, this.Configuration);
            if (ExceptionFactory != null)
            {
                Exception? exception = ExceptionFactory("GetMeasurementRunDelivery", localVarResponse);
                if (exception != null) throw exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Downloads one measurement batch.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of FileParameter</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.FileParameter> GetMeasurementRunDeliveryAsync(string deviceId, string runId, long sequence, System.Threading.CancellationToken cancellationToken = default)
        {
            // ConfigureAwait(false), as in every async wrapper in this class.
            Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Client.FileParameter> localVarResponse = await GetMeasurementRunDeliveryWithHttpInfoAsync(deviceId, runId, sequence, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <summary>
        /// Downloads one measurement batch.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (FileParameter)</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Client.FileParameter>> GetMeasurementRunDeliveryWithHttpInfoAsync(string deviceId, string runId, long sequence, System.Threading.CancellationToken cancellationToken = default)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling MeasurementRunsApi->GetMeasurementRunDelivery");
            // verify the required parameter 'runId' is set
            if (runId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'runId' when calling MeasurementRunsApi->GetMeasurementRunDelivery");

            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            String[] _contentTypes = new String[] {
            };

            // to determine the Accept header
            String?[] _accepts = new String[] {
                    "application/octet-stream",
                    "application/json"
                };

            // to determine the Content-Type header
            String localVarHttpContentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarHttpContentType != null) localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            String? localVarHttpHeaderAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter
            localVarRequestOptions.PathParameters.Add("runId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(runId)); // path parameter
            localVarRequestOptions.PathParameters.Add("sequence", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(sequence)); // path parameter

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.GetAsync<Jalsavo.ElementsHub.Client.Client.FileParameter>("/v1/devices/{deviceId}/measurement-runs/{runId}/deliveries/{sequence}", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                Exception? exception = ExceptionFactory("GetMeasurementRunDelivery", localVarResponse);
                if (exception != null) throw exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Returns measurement runs for a source device
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <returns>List&lt;MeasurementRunStatus&gt;</returns>
        public List<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus> GetMeasurementRuns(string deviceId)
        {
            // Only the run list is returned. An empty list means the device has no runs the server
            // reports.
            Jalsavo.ElementsHub.Client.Client.ApiResponse<List<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus>> localVarResponse = GetMeasurementRunsWithHttpInfo(deviceId);
            return localVarResponse.Data;
        }

        /// <summary>
        /// Returns measurement runs for a source device
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <returns>ApiResponse of List&lt;MeasurementRunStatus&gt;</returns>
        public Jalsavo.ElementsHub.Client.Client.ApiResponse<List<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus>> GetMeasurementRunsWithHttpInfo(string deviceId)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling MeasurementRunsApi->GetMeasurementRuns");

            // Only deviceId is a parameter here, so the path holds a single placeholder.
            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            String[] _contentTypes = new String[] {
            };

            // to determine the Accept header
            String?[] _accepts = new String[] {
                    "application/json"
                };

            // to determine the Content-Type header
            String localVarHttpContentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarHttpContentType != null) localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            String? localVarHttpHeaderAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter

            // make the HTTP request
            var localVarResponse = this.Client.Get<List<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus>>("/v1/devices/{deviceId}/measurement-runs", localVarRequestOptions, this.Configuration);
            if (ExceptionFactory != null)
            {
                Exception? exception = ExceptionFactory("GetMeasurementRuns", localVarResponse);
                if (exception != null) throw exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Returns measurement runs for a source device
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of List&lt;MeasurementRunStatus&gt;</returns>
        public async System.Threading.Tasks.Task<List<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus>> GetMeasurementRunsAsync(string deviceId, System.Threading.CancellationToken cancellationToken = default)
        {
            // ConfigureAwait(false) as in the other wrappers.
            Jalsavo.ElementsHub.Client.Client.ApiResponse<List<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus>> localVarResponse = await GetMeasurementRunsWithHttpInfoAsync(deviceId, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <summary>
        /// Returns measurement runs for a source device
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (List&lt;MeasurementRunStatus&gt;)</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<List<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus>>> GetMeasurementRunsWithHttpInfoAsync(string deviceId, System.Threading.CancellationToken cancellationToken = default)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling MeasurementRunsApi->GetMeasurementRuns");

            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            String[] _contentTypes = new String[] {
            };

            // to determine the Accept header
            String?[] _accepts = new String[] {
                    "application/json"
                };

            // to determine the Content-Type header
            String localVarHttpContentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarHttpContentType != null) localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            String? localVarHttpHeaderAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.GetAsync<List<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus>>("/v1/devices/{deviceId}/measurement-runs", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                Exception? exception = ExceptionFactory("GetMeasurementRuns", localVarResponse);
                if (exception != null) throw exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Starts a measurement-upload run on the source device
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="startMeasurementRunRequest"> (optional)</param>
        /// <returns>MeasurementRunStatus</returns>
        public Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus StartMeasurementRun(string deviceId, StartMeasurementRunRequest? startMeasurementRunRequest = default)
        {
            // A null request is allowed and is passed through as a missing body.
            Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus> localVarResponse = StartMeasurementRunWithHttpInfo(deviceId, startMeasurementRunRequest);
            return localVarResponse.Data;
        }

        /// <summary>
        /// Starts a measurement-upload run on the source device
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="startMeasurementRunRequest"> (optional)</param>
        /// <returns>ApiResponse of MeasurementRunStatus</returns>
        public Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus> StartMeasurementRunWithHttpInfo(string deviceId, StartMeasurementRunRequest? startMeasurementRunRequest = default)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling MeasurementRunsApi->StartMeasurementRun");

            // Unlike the other calls, this POST carries a body, so the content-type list below is
            // not empty.
            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            // JSON content types are offered for the request body. SelectHeaderContentType chooses
            // which one is sent.
            String[] _contentTypes = new String[] {
                    "application/json",
                    "text/json",
                    "application/*+json"
                };

            // to determine the Accept header
            String?[] _accepts = new String[] {
                    "application/json"
                };

            // to determine the Content-Type header
            String localVarHttpContentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarHttpContentType != null) localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            String? localVarHttpHeaderAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter
            // The body is the request object itself and may be null, because the parameter is
            // optional. Serialization is left to the client.
            localVarRequestOptions.Data = startMeasurementRunRequest;

            // make the HTTP request
            var localVarResponse = this.Client.Post<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus>("/v1/devices/{deviceId}/measurement-runs", localVarRequestOptions, this.Configuration);
            if (ExceptionFactory != null)
            {
                Exception? exception = ExceptionFactory("StartMeasurementRun", localVarResponse);
                if (exception != null) throw exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Starts a measurement-upload run on the source device
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="startMeasurementRunRequest"> (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of MeasurementRunStatus</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus> StartMeasurementRunAsync(string deviceId, StartMeasurementRunRequest? startMeasurementRunRequest = default, System.Threading.CancellationToken cancellationToken = default)
        {
            // The optional request and the token are forwarded unchanged.
            Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus> localVarResponse = await StartMeasurementRunWithHttpInfoAsync(deviceId, startMeasurementRunRequest, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <summary>
        /// Starts a measurement-upload run on the source device
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="startMeasurementRunRequest"> (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (MeasurementRunStatus)</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus>> StartMeasurementRunWithHttpInfoAsync(string deviceId, StartMeasurementRunRequest? startMeasurementRunRequest = default, System.Threading.CancellationToken cancellationToken = default)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling MeasurementRunsApi->StartMeasurementRun");

            // Each call gets its own RequestOptions, so concurrent starts do not share a body.
            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            String[] _contentTypes = new String[] {
                    "application/json",
                    "text/json",
                    "application/*+json"
                };

            // to determine the Accept header
            String?[] _accepts = new String[] {
                    "application/json"
                };

            // to determine the Content-Type header
            String localVarHttpContentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarHttpContentType != null) localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            String? localVarHttpHeaderAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter
            // The body may be null. It is forwarded as given, with no validation here.
            localVarRequestOptions.Data = startMeasurementRunRequest;

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.PostAsync<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus>("/v1/devices/{deviceId}/measurement-runs", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                Exception? exception = ExceptionFactory("StartMeasurementRun", localVarResponse);
                if (exception != null) throw exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Requests stop of a measurement run.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <returns>MeasurementRunStatus</returns>
        public Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus StopMeasurementRun(string deviceId, string runId)
        {
            // The returned status is whatever the server reports right after the stop request. The
            // run may not have stopped yet.
            Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus> localVarResponse = StopMeasurementRunWithHttpInfo(deviceId, runId);
            return localVarResponse.Data;
        }

        /// <summary>
        /// Requests stop of a measurement run.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <returns>ApiResponse of MeasurementRunStatus</returns>
        public Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus> StopMeasurementRunWithHttpInfo(string deviceId, string runId)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling MeasurementRunsApi->StopMeasurementRun");
            // verify the required parameter 'runId' is set
            if (runId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'runId' when calling MeasurementRunsApi->StopMeasurementRun");

            // DELETE without a body, as with ConfirmMeasurementRunDelivery.
            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            String[] _contentTypes = new String[] {
            };

            // to determine the Accept header
            String?[] _accepts = new String[] {
                    "application/json"
                };

            // to determine the Content-Type header
            String localVarHttpContentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarHttpContentType != null) localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            String? localVarHttpHeaderAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter
            localVarRequestOptions.PathParameters.Add("runId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(runId)); // path parameter

            // make the HTTP request
            var localVarResponse = this.Client.Delete<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus>("/v1/devices/{deviceId}/measurement-runs/{runId}", localVarRequestOptions, this.Configuration);
            if (ExceptionFactory != null)
            {
                Exception? exception = ExceptionFactory("StopMeasurementRun", localVarResponse);
                if (exception != null) throw exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Requests stop of a measurement run.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of MeasurementRunStatus</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus> StopMeasurementRunAsync(string deviceId, string runId, System.Threading.CancellationToken cancellationToken = default)
        {
            // ConfigureAwait(false) as elsewhere.
            Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus> localVarResponse = await StopMeasurementRunWithHttpInfoAsync(deviceId, runId, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <summary>
        /// Requests stop of a measurement run.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (MeasurementRunStatus)</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus>> StopMeasurementRunWithHttpInfoAsync(string deviceId, string runId, System.Threading.CancellationToken cancellationToken = default)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling MeasurementRunsApi->StopMeasurementRun");
            // verify the required parameter 'runId' is set
            if (runId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'runId' when calling MeasurementRunsApi->StopMeasurementRun");

            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            String[] _contentTypes = new String[] {
            };

            // to determine the Accept header
            String?[] _accepts = new String[] {
                    "application/json"
                };

            // to determine the Content-Type header
            String localVarHttpContentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarHttpContentType != null) localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            String? localVarHttpHeaderAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter
            localVarRequestOptions.PathParameters.Add("runId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(runId)); // path parameter

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.DeleteAsync<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus>("/v1/devices/{deviceId}/measurement-runs/{runId}", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                Exception? exception = ExceptionFactory("StopMeasurementRun", localVarResponse);
                if (exception != null) throw exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Server-Sent Events stream of run updates.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="after"> (optional)</param>
        public void StreamMeasurementRunEvents(string deviceId, string runId, long? after = default)
        {
            // The response is discarded. Callers get no events back from this method, only an
            // exception on failure.
            StreamMeasurementRunEventsWithHttpInfo(deviceId, runId, after);
        }

        /// <summary>
        /// Server-Sent Events stream of run updates.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="after"> (optional)</param>
        /// <returns>ApiResponse of Object(void)</returns>
        public Jalsavo.ElementsHub.Client.Client.ApiResponse<object> StreamMeasurementRunEventsWithHttpInfo(string deviceId, string runId, long? after = default)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling MeasurementRunsApi->StreamMeasurementRunEvents");
            // verify the required parameter 'runId' is set
            if (runId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'runId' when calling MeasurementRunsApi->StreamMeasurementRunEvents");

            // A fresh RequestOptions per call, with no body.
            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            String[] _contentTypes = new String[] {
            };

            // to determine the Accept header
            String?[] _accepts = new String[] {
                    "text/event-stream"
                };

            // to determine the Content-Type header
            String localVarHttpContentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarHttpContentType != null) localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            String? localVarHttpHeaderAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter
            localVarRequestOptions.PathParameters.Add("runId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(runId)); // path parameter
            // The after query parameter is added only when a value is given. A null value omits it
            // completely, but zero is still sent as after=0.
            if (after != null)
            {
                // The empty collection format applies because after is a single value, not a list.
                localVarRequestOptions.QueryParameters.Add(Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToMultiMap("", "after", after));
            }

            // make the HTTP request
            var localVarResponse = this.Client.Get<object>("/v1/devices/{deviceId}/measurement-runs/{runId}/events", localVarRequestOptions, this.Configuration);
            if (ExceptionFactory != null)
            {
                Exception? exception = ExceptionFactory("StreamMeasurementRunEvents", localVarResponse);
                if (exception != null) throw exception;
            }

            // The ApiResponse is the only way to reach what the client read from the stream. Its
            // Data is typed as object.
            return localVarResponse;
        }

        /// <summary>
        /// Server-Sent Events stream of run updates.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="after"> (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of void</returns>
        public async System.Threading.Tasks.Task StreamMeasurementRunEventsAsync(string deviceId, string runId, long? after = default, System.Threading.CancellationToken cancellationToken = default)
        {
            // The response is awaited and dropped, as in the synchronous form.
            await StreamMeasurementRunEventsWithHttpInfoAsync(deviceId, runId, after, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Server-Sent Events stream of run updates.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="after"> (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<object>> StreamMeasurementRunEventsWithHttpInfoAsync(string deviceId, string runId, long? after = default, System.Threading.CancellationToken cancellationToken = default)
        {
            // verify the required parameter 'deviceId' is set
            if (deviceId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'deviceId' when calling MeasurementRunsApi->StreamMeasurementRunEvents");
            // verify the required parameter 'runId' is set
            if (runId == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'runId' when calling MeasurementRunsApi->StreamMeasurementRunEvents");

            // A fresh RequestOptions per call, with no body.
            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            String[] _contentTypes = new String[] {
            };

            // to determine the Accept header
            String?[] _accepts = new String[] {
                    "text/event-stream"
                };

            // to determine the Content-Type header
            String localVarHttpContentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarHttpContentType != null) localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            String? localVarHttpHeaderAccept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            localVarRequestOptions.PathParameters.Add("deviceId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(deviceId)); // path parameter
            localVarRequestOptions.PathParameters.Add("runId", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(runId)); // path parameter
            // The same null rule as the synchronous form: after is left out only when null.
            if (after != null)
            {
                localVarRequestOptions.QueryParameters.Add(Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToMultiMap("", "after", after));
            }

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.GetAsync<object>("/v1/devices/{deviceId}/measurement-runs/{runId}/events", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                Exception? exception = ExceptionFactory("StreamMeasurementRunEvents", localVarResponse);
                if (exception != null) throw exception;
            }

            // Callers needing the stream contents must use this variant, because
            // StreamMeasurementRunEventsAsync returns nothing.
            return localVarResponse;
        }

    }
}
