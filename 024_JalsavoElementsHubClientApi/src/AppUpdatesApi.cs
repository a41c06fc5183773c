using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Polly;
using Jalsavo.ElementsHub.Client.Client;
using Jalsavo.ElementsHub.Client.Model;

namespace Jalsavo.ElementsHub.Client.Api
{
    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    public class AppUpdatesApi : IDisposable, IAppUpdatesApi, IAppUpdatesApiSync, Jalsavo.ElementsHub.Client.Client.IApiAccessor, IAppUpdatesApiAsync
    {
        /// <summary>
        /// A factory that returns null lets every response through without raising. Every
        /// constructor replaces it with Configuration.DefaultExceptionFactory, so this value
        /// applies only until construction finishes.
        /// </summary>
        private Jalsavo.ElementsHub.Client.Client.ExceptionFactory _exceptionFactory = (name, response) => null;

        /// <summary>
        /// Initializes a new instance of the <see cref="AppUpdatesApi"/> class
        /// using the global configuration.
        /// </summary>
        public AppUpdatesApi() : this((string)null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AppUpdatesApi"/> class
        /// using the global configuration.
        /// </summary>
        /// <param name="basePath">Base path (overrides default value in the global configuration)</param>
        public AppUpdatesApi(String basePath)
        {
            Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(
                Jalsavo.ElementsHub.Client.Client.GlobalConfiguration.Instance,
                new Jalsavo.ElementsHub.Client.Client.Configuration { BasePath = basePath }
            );
            // Configuration must be assigned first, because the client is built from the merged
            // base path rather than from the basePath argument itself.
            ApiClient = new Jalsavo.ElementsHub.Client.Client.ApiClient(Configuration.BasePath);
            // One ApiClient serves both blocking and asynchronous calls, so replacing only one of
            // these properties sends the two paths through different clients.
            Client = ApiClient;
            AsynchronousClient = ApiClient;
            ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AppUpdatesApi"/> class
        /// using Configuration
        /// </summary>
        /// <param name="configuration">An instance of Configuration</param>
        public AppUpdatesApi(Jalsavo.ElementsHub.Client.Client.Configuration configuration)
        {
            // A null argument fails here, naming the parameter, before any state is set.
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
        /// Initializes a new instance of the <see cref="AppUpdatesApi"/> class
        /// using a Configuration and HttpClient.
        /// </summary>
        /// <param name="client">An instance of HttpClient</param>
        /// <param name="handler">Some custom message handler</param>
        public AppUpdatesApi(HttpClient client, HttpClientHandler handler = null) : this(client, (string)null, handler)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AppUpdatesApi"/> class
        /// using a Configuration and basePath.
        /// </summary>
        /// <param name="client">An instance of HttpClient</param>
        /// <param name="basePath">Base path (overrides default value in configuration)</param>
        /// <param name="handler">Some custom message handler</param>
        public AppUpdatesApi(HttpClient client, string basePath, HttpClientHandler handler = null)
        {
            // Only the HttpClient is required. A null basePath leaves the base path to whatever
            // the merge with GlobalConfiguration.Instance yields.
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
        /// Initializes a new instance of the <see cref="AppUpdatesApi"/> class
        /// using a Configuration and HttpClient.
        /// </summary>
        /// <param name="client">An instance of HttpClient</param>
        /// <param name="configuration">Configuration</param>
        /// <param name="handler">Custom HttpMessage handlee</param>
        public AppUpdatesApi(HttpClient client, Jalsavo.ElementsHub.Client.Client.Configuration configuration, HttpClientHandler handler = null)
        {
            // Configuration is checked before client, so when both are null the exception names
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
        /// Initializes a new instance of the <see cref="AppUpdatesApi"/> class
        /// </summary>
        public AppUpdatesApi(Jalsavo.ElementsHub.Client.Client.ISynchronousClient client, Jalsavo.ElementsHub.Client.Client.IAsynchronousClient asyncClient, Jalsavo.ElementsHub.Client.Client.IReadableConfiguration configuration)
        {
            if (client == null) throw new ArgumentNullException("client");
            if (asyncClient == null) throw new ArgumentNullException("asyncClient");
            if (configuration == null) throw new ArgumentNullException("configuration");

            // This constructor uses the given clients and configuration as they are, without
            // merging in GlobalConfiguration.Instance. It leaves ApiClient null, so Dispose does
            // not touch the supplied clients.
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
            // ApiClient is null after the constructor that takes separate clients, or if a caller
            // clears it, and then Dispose does nothing. In every other constructor Client and
            // AsynchronousClient point at this same object, so disposing it ends both the blocking
            // and the asynchronous path.
            ApiClient?.Dispose();
        }

        /// <summary>
        /// Gets the base path of the API client.
        /// </summary>
        /// <value>The base path</value>
        public String GetBasePath()
        {
            // Reads the current Configuration, so assigning a new Configuration after construction
            // changes this result while ApiClient keeps the base path it was created with.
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
                // Combining factories with += yields one delegate whose call returns only the last
                // result, so a multicast value is rejected here when read. The setter still
                // accepts it, and each API call then throws InvalidOperationException only after
                // its request has already been sent.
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
        /// <param name="action">The action to apply to the update. (optional)</param>
        /// <returns>AppUpdateInfoDtoV1</returns>
        public AppUpdateInfoDtoV1 ApplyUpdate(AppUpdateActions? action = default)
        {
            // Only Data is returned and the status code and headers are dropped, so callers that
            // need them use ApplyUpdateWithHttpInfo.
            Jalsavo.ElementsHub.Client.Client.ApiResponse<AppUpdateInfoDtoV1> localVarResponse = ApplyUpdateWithHttpInfo(action);
            return localVarResponse.Data;
        }

        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="action">The action to apply to the update. (optional)</param>
        /// <returns>ApiResponse of AppUpdateInfoDtoV1</returns>
        public Jalsavo.ElementsHub.Client.Client.ApiResponse< AppUpdateInfoDtoV1 > ApplyUpdateWithHttpInfo(AppUpdateActions? action = default)
        {
            // A fresh RequestOptions for each call keeps headers and query parameters from one
            // request out of the next.
            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            // No content type is listed for this call. When the selection returns null, no
            // Content-Type header is added below.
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

            // When action is null no query parameter is added, and the POST goes out with no
            // action at all.
            if (action != null)
            {
                // The nullable enum becomes a query entry named "action". How its value is written
                // out is left to ClientUtils.ParameterToMultiMap.
                localVarRequestOptions.QueryParameters.Add(Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToMultiMap("", "action", action));
            }


            // make the HTTP request
            var localVarResponse = this.Client.Post<AppUpdateInfoDtoV1>("/v1/app-updates/action", localVarRequestOptions, this.Configuration);

            // If ExceptionFactory is set to null this check is skipped, and the response is
            // returned whatever its status.
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("ApplyUpdate", localVarResponse);
                // A null result from the factory means the response counts as success and goes
                // back to the caller.
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="action">The action to apply to the update. (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of AppUpdateInfoDtoV1</returns>
        public async System.Threading.Tasks.Task<AppUpdateInfoDtoV1> ApplyUpdateAsync(AppUpdateActions? action = default, CancellationToken cancellationToken = default)
        {
            // ConfigureAwait(false) keeps the continuation off the caller's synchronization
            // context, which avoids a deadlock when a caller blocks on the returned task from a UI
            // or similar context.
            Jalsavo.ElementsHub.Client.Client.ApiResponse<AppUpdateInfoDtoV1> localVarResponse = await ApplyUpdateWithHttpInfoAsync(action, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="action">The action to apply to the update. (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (AppUpdateInfoDtoV1)</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<AppUpdateInfoDtoV1>> ApplyUpdateWithHttpInfoAsync(AppUpdateActions? action = default, CancellationToken cancellationToken = default)
        {

            // This body mirrors ApplyUpdateWithHttpInfo step for step. Any change to headers,
            // parameters or the error check has to be made in both.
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

            if (action != null)
            {
                localVarRequestOptions.QueryParameters.Add(Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToMultiMap("", "action", action));
            }


            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.PostAsync<AppUpdateInfoDtoV1>("/v1/app-updates/action", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            // The cancellation token reaches only the HTTP request. Once a response has arrived,
            // this check runs and may still throw.
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("ApplyUpdate", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <returns>AppUpdateInfoDtoV1</returns>
        public AppUpdateInfoDtoV1 GetUpdateInfo()
        {
            Jalsavo.ElementsHub.Client.Client.ApiResponse<AppUpdateInfoDtoV1> localVarResponse = GetUpdateInfoWithHttpInfo();
            return localVarResponse.Data;
        }

        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <returns>ApiResponse of AppUpdateInfoDtoV1</returns>
        public Jalsavo.ElementsHub.Client.Client.ApiResponse< AppUpdateInfoDtoV1 > GetUpdateInfoWithHttpInfo()
        {
            // Same request shape as ApplyUpdate, but a GET with no parameters, so apart from
            // headers the options stay empty.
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
            var localVarResponse = this.Client.Get<AppUpdateInfoDtoV1>("/v1/app-updates/info", localVarRequestOptions, this.Configuration);

            if (ExceptionFactory != null)
            {
                // The name passed is the public method name, which the factory can use to report
                // which call failed. The blocking and asynchronous forms pass the same name.
                Exception _exception = ExceptionFactory("GetUpdateInfo", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of AppUpdateInfoDtoV1</returns>
        public async System.Threading.Tasks.Task<AppUpdateInfoDtoV1> GetUpdateInfoAsync(CancellationToken cancellationToken = default)
        {
            Jalsavo.ElementsHub.Client.Client.ApiResponse<AppUpdateInfoDtoV1> localVarResponse = await GetUpdateInfoWithHttpInfoAsync(cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (AppUpdateInfoDtoV1)</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<AppUpdateInfoDtoV1>> GetUpdateInfoWithHttpInfoAsync(CancellationToken cancellationToken = default)
        {

            // Mirrors GetUpdateInfoWithHttpInfo, so keep the two in step.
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
            var localVarResponse = await this.AsynchronousClient.GetAsync<AppUpdateInfoDtoV1>("/v1/app-updates/info", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("GetUpdateInfo", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

    }
}
