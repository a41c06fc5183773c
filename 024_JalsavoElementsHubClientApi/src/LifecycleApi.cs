using System;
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
    public class LifecycleApi : IDisposable, ILifecycleApi
    {
        /// <summary>
        /// Starts as a factory that always returns null. Every constructor replaces it with the
        /// default factory.
        /// </summary>
        private ExceptionFactory _exceptionFactory = (name, response) => null;

        /// <summary>
        /// Initializes a new instance of the <see cref="LifecycleApi"/> class
        /// using GlobalConfiguration.Instance
        /// </summary>
        public LifecycleApi() : this((string)null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LifecycleApi"/> class
        /// using GlobalConfiguration.Instance
        /// </summary>
        /// <param name="basePath">The base path</param>
        public LifecycleApi(string basePath)
        {
            // The global configuration is the base and this base path overrides it. A null base
            // path falls back to the global value.
            this.Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(
                GlobalConfiguration.Instance,
                new Client.Configuration { BasePath = basePath }
            );
            // The ApiClient created here is owned by this instance and is released in Dispose.
            this.ApiClient = new Client.ApiClient(this.Configuration.BasePath);
            this.Client = this.ApiClient;
            this.AsynchronousClient = this.ApiClient;
            this.ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LifecycleApi"/> class
        /// using a Configuration object
        /// </summary>
        /// <param name="configuration">An instance of Configuration</param>
        public LifecycleApi(Client.Configuration configuration)
        {
            // The check runs before the merge, so a null configuration never reaches
            // MergeConfigurations.
            if (configuration == null) throw new ArgumentNullException("configuration");

            this.Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(
                GlobalConfiguration.Instance,
                configuration
            );
            this.ApiClient = new Client.ApiClient(this.Configuration.BasePath);
            this.Client = this.ApiClient;
            this.AsynchronousClient = this.ApiClient;
            this.ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LifecycleApi"/> class
        /// using a HttpClient
        /// </summary>
        /// <param name="client">An instance of HttpClient</param>
        /// <param name="handler">An optional HttpClientHandler</param>
        public LifecycleApi(HttpClient client, HttpClientHandler handler = null) : this(client, (string)null, handler)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LifecycleApi"/> class
        /// using a HttpClient and a base path
        /// </summary>
        /// <param name="client">An instance of HttpClient</param>
        /// <param name="basePath">The base path</param>
        /// <param name="handler">An optional HttpClientHandler</param>
        public LifecycleApi(HttpClient client, string basePath, HttpClientHandler handler = null)
        {
            // Only the client is required. The base path may be null and then comes from the
            // global configuration.
            if (client == null) throw new ArgumentNullException("client");

            this.Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(
                GlobalConfiguration.Instance,
                new Client.Configuration { BasePath = basePath }
            );
            // The injected HttpClient is wrapped, and disposing this ApiClient goes through
            // ApiClient's own Dispose.
            this.ApiClient = new Client.ApiClient(client, this.Configuration.BasePath, handler);
            this.Client = this.ApiClient;
            this.AsynchronousClient = this.ApiClient;
            this.ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LifecycleApi"/> class
        /// using a HttpClient and a Client.Configuration object
        /// </summary>
        /// <param name="client">An instance of HttpClient</param>
        /// <param name="configuration">An instance of Configuration</param>
        /// <param name="handler">An optional HttpClientHandler</param>
        public LifecycleApi(HttpClient client, Client.Configuration configuration, HttpClientHandler handler = null)
        {
            // The configuration is checked before the client, so when both are null the error
            // names the configuration.
            if (configuration == null) throw new ArgumentNullException("configuration");
            if (client == null) throw new ArgumentNullException("client");

            this.Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(
                GlobalConfiguration.Instance,
                configuration
            );
            this.ApiClient = new Client.ApiClient(client, this.Configuration.BasePath, handler);
            this.Client = this.ApiClient;
            this.AsynchronousClient = this.ApiClient;
            this.ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LifecycleApi"/> class
        /// using a Configuration object and client instance.
        /// </summary>
        /// <param name="client">The client interface for synchronous API access.</param>
        /// <param name="asyncClient">The client interface for asynchronous API access.</param>
        /// <param name="configuration">The configuration object.</param>
        public LifecycleApi(ISynchronousClient client, IAsynchronousClient asyncClient, IReadableConfiguration configuration)
        {
            // No ApiClient is created on this path, so Dispose leaves the supplied clients to the
            // caller.
            if (client == null) throw new ArgumentNullException("client");
            if (asyncClient == null) throw new ArgumentNullException("asyncClient");
            if (configuration == null) throw new ArgumentNullException("configuration");

            this.Client = client;
            this.AsynchronousClient = asyncClient;
            // This configuration is stored without being merged with the global instance.
            this.Configuration = configuration;
            this.ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Disposes resources if they were created by us
        /// </summary>
        public void Dispose()
        {
            // Null when the clients were injected, so nothing is disposed in that case.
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
            // This returns the merged base path, which may come from the global configuration.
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
                // Combined delegates are rejected on every read, so one of them makes every API
                // call throw InvalidOperationException before a request is sent.
                if (_exceptionFactory != null && _exceptionFactory.GetInvocationList().Length > 1)
                {
                    throw new InvalidOperationException("Multicast delegate for ExceptionFactory is unsupported.");
                }
                return _exceptionFactory;
            }
            // Null is allowed and turns off exception mapping for every call.
            set { _exceptionFactory = value; }
        }

        /// <summary>
        /// Exits the application
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        public void ExitApplication()
        {
            // The response is discarded, so errors reach the caller only as the exception from the
            // factory.
            ExitApplicationWithHttpInfo();
        }

        /// <summary>
        /// Exits the application
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <returns>ApiResponse of Object(void)</returns>
        public ApiResponse<Object> ExitApplicationWithHttpInfo()
        {
            RequestOptions localVarRequestOptions = new RequestOptions();

            // to determine the Content-Type header
            string[] _contentTypes = new string[] {
            };
            // The exit request has no body, so the content-type list is empty and no Content-Type
            // header is added.
            string localVarRequestContentType = ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarRequestContentType != null)
            {
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarRequestContentType);
            }

            // to determine the Accept header
            String[] _accepts = new String[] {
                        "application/problem+json"
                    };
            // Only problem+json is accepted, so a successful reply carries no payload this client
            // reads.
            String localVarRequestAccept = ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarRequestAccept != null)
            {
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarRequestAccept);
            }

            // The request only asks the hub application to exit. A connection error here does not
            // show whether the exit took place.
            var localVarResponse = this.Client.Post<Object>("/v1/lifecycle/exit", localVarRequestOptions, this.Configuration);
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("ExitApplication", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Exits the application
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of void</returns>
        public async System.Threading.Tasks.Task ExitApplicationAsync(System.Threading.CancellationToken cancellationToken = default)
        {
            // Awaited so that exceptions from the factory reach the caller of this task.
            await ExitApplicationWithHttpInfoAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Exits the application
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse</returns>
        public async System.Threading.Tasks.Task<ApiResponse<Object>> ExitApplicationWithHttpInfoAsync(System.Threading.CancellationToken cancellationToken = default)
        {
            RequestOptions localVarRequestOptions = new RequestOptions();

            // to determine the Content-Type header
            string[] _contentTypes = new string[] {
            };
            string localVarRequestContentType = ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarRequestContentType != null)
            {
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarRequestContentType);
            }

            // to determine the Accept header
            String[] _accepts = new String[] {
                        "application/problem+json"
                    };
            String localVarRequestAccept = ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarRequestAccept != null)
            {
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarRequestAccept);
            }

            // The token cancels only the wait on this client's side. Once the request has been
            // sent, cancelling does not stop the exit.
            var localVarResponse = await this.AsynchronousClient.PostAsync<Object>("/v1/lifecycle/exit", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("ExitApplication", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Initializes the licence service and device services.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="serviceSettings">Settings for the services (optional)</param>
        public void InitializeServices(ServiceSettings? serviceSettings = default)
        {
            // Null settings are allowed, and the request then goes out with no settings body.
            InitializeServicesWithHttpInfo(serviceSettings);
        }

        /// <summary>
        /// Initializes the licence service and device services.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="serviceSettings">Settings for the services (optional)</param>
        /// <returns>ApiResponse of Object(void)</returns>
        public ApiResponse<Object> InitializeServicesWithHttpInfo(ServiceSettings? serviceSettings = default)
        {
            RequestOptions localVarRequestOptions = new RequestOptions();

            // to determine the Content-Type header
            string[] _contentTypes = new string[] {
                        "application/json",
                        "text/json",
                        "application/*+json"
                    };
            // The JSON Content-Type is set because the settings are sent as a JSON body.
            string localVarRequestContentType = ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarRequestContentType != null)
            {
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarRequestContentType);
            }

            // to determine the Accept header
            String[] _accepts = new String[] {
            };
            // The Accept list is empty, so no Accept header is sent and the reply body is not
            // expected.
            String localVarRequestAccept = ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarRequestAccept != null)
            {
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarRequestAccept);
            }

            // The settings are serialized as the POST body. Any defaults for missing settings are
            // applied by the hub.
            localVarRequestOptions.Data = serviceSettings;

            // Starting the licence service and the device services is a single request. No
            // per-service result comes back.
            var localVarResponse = this.Client.Post<Object>("/v1/lifecycle/initialize", localVarRequestOptions, this.Configuration);
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("InitializeServices", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Initializes the licence service and device services.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="serviceSettings">Settings for the services (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of void</returns>
        public async System.Threading.Tasks.Task InitializeServicesAsync(ServiceSettings? serviceSettings = default, System.Threading.CancellationToken cancellationToken = default)
        {
            // The response is discarded. A failed start shows up only through the exception
            // factory.
            await InitializeServicesWithHttpInfoAsync(serviceSettings, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Initializes the licence service and device services.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="serviceSettings">Settings for the services (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse</returns>
        public async System.Threading.Tasks.Task<ApiResponse<Object>> InitializeServicesWithHttpInfoAsync(ServiceSettings? serviceSettings = default, System.Threading.CancellationToken cancellationToken = default)
        {
            RequestOptions localVarRequestOptions = new RequestOptions();

            // to determine the Content-Type header
            string[] _contentTypes = new string[] {
                        "application/json",
                        "text/json",
                        "application/*+json"
                    };
            string localVarRequestContentType = ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarRequestContentType != null)
            {
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarRequestContentType);
            }

            // to determine the Accept header
            String[] _accepts = new String[] {
            };
            String localVarRequestAccept = ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarRequestAccept != null)
            {
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarRequestAccept);
            }

            localVarRequestOptions.Data = serviceSettings;

            // The synchronous and asynchronous overloads send the same headers and body to the
            // same path.
            var localVarResponse = await this.AsynchronousClient.PostAsync<Object>("/v1/lifecycle/initialize", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("InitializeServices", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Shutsdown down the licence service and device services.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        public void ShutdownServices()
        {
            // The response is discarded, so errors reach the caller only as the exception from the
            // factory.
            ShutdownServicesWithHttpInfo();
        }

        /// <summary>
        /// Shutsdown down the licence service and device services.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <returns>ApiResponse of Object(void)</returns>
        public ApiResponse<Object> ShutdownServicesWithHttpInfo()
        {
            RequestOptions localVarRequestOptions = new RequestOptions();

            // to determine the Content-Type header
            string[] _contentTypes = new string[] {
            };
            // Shutdown sends no body and asks for no reply type, so both header lists are empty.
            string localVarRequestContentType = ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarRequestContentType != null)
            {
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarRequestContentType);
            }

            // to determine the Accept header
            String[] _accepts = new String[] {
            };
            String localVarRequestAccept = ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarRequestAccept != null)
            {
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarRequestAccept);
            }

            // Shutdown and exit are separate requests. Shutdown stops the services, and only the
            // exit request asks the hub application to exit.
            var localVarResponse = this.Client.Post<Object>("/v1/lifecycle/shutdown", localVarRequestOptions, this.Configuration);
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("ShutdownServices", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Shutsdown down the licence service and device services.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of void</returns>
        public async System.Threading.Tasks.Task ShutdownServicesAsync(System.Threading.CancellationToken cancellationToken = default)
        {
            // Awaited so that exceptions from the factory reach the caller of this task.
            await ShutdownServicesWithHttpInfoAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Shutsdown down the licence service and device services.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse</returns>
        public async System.Threading.Tasks.Task<ApiResponse<Object>> ShutdownServicesWithHttpInfoAsync(System.Threading.CancellationToken cancellationToken = default)
        {
            RequestOptions localVarRequestOptions = new RequestOptions();

            // to determine the Content-Type header
            string[] _contentTypes = new string[] {
            };
            string localVarRequestContentType = ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarRequestContentType != null)
            {
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarRequestContentType);
            }

            // to determine the Accept header
            String[] _accepts = new String[] {
            };
            String localVarRequestAccept = ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarRequestAccept != null)
            {
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarRequestAccept);
            }

            // The token cancels only the wait on this client's side and does not call off a
            // shutdown already sent.
            var localVarResponse = await this.AsynchronousClient.PostAsync<Object>("/v1/lifecycle/shutdown", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("ShutdownServices", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }
    }
}
