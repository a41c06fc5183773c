using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Polly;
using Jalsavo.ElementsHub.Client.Client;
using Jalsavo.ElementsHub.Client.Model;

namespace Jalsavo.ElementsHub.Client.Api
{
    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    public class DeviceClassesApi : IDisposable, IDeviceClassesApi, IDeviceClassesApiSync, Jalsavo.ElementsHub.Client.Client.IApiAccessor, IDeviceClassesApiAsync
    {
        /// <summary>
        /// This no-op factory is always replaced by the default factory in every constructor.
        /// </summary>
        private Jalsavo.ElementsHub.Client.Client.ExceptionFactory _exceptionFactory = (name, response) => null;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceClassesApi"/> class
        /// using Configuration object
        /// </summary>
        /// <returns></returns>
        public DeviceClassesApi() : this((string)null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceClassesApi"/> class
        /// using Configuration object
        /// </summary>
        /// <param name="basePath">The target service's base path in URL format.</param>
        /// <returns></returns>
        public DeviceClassesApi(string basePath)
        {
            // The per-instance base path, null for the parameterless constructor, is merged over
            // the global configuration.
            this.Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(
                Jalsavo.ElementsHub.Client.Client.GlobalConfiguration.Instance,
                new Jalsavo.ElementsHub.Client.Client.Configuration { BasePath = basePath }
            );
            // The ApiClient is bound to the merged base path once, here. It is not rebuilt when
            // Configuration changes.
            this.ApiClient = new Jalsavo.ElementsHub.Client.Client.ApiClient(this.Configuration.BasePath);
            // Sync and async calls share one ApiClient, and Dispose releases it.
            this.Client = this.ApiClient;
            this.AsynchronousClient = this.ApiClient;
            this.ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceClassesApi"/> class
        /// using a Configuration object.
        /// </summary>
        /// <param name="configuration">An instance of Configuration.</param>
        /// <returns></returns>
        public DeviceClassesApi(Jalsavo.ElementsHub.Client.Client.Configuration configuration)
        {
            // The null check comes before the merge, so a missing configuration fails with
            // ArgumentNullException here.
            if (configuration == null) throw new ArgumentNullException("configuration");

            this.Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(
                Jalsavo.ElementsHub.Client.Client.GlobalConfiguration.Instance,
                configuration
            );
            this.ApiClient = new Jalsavo.ElementsHub.Client.Client.ApiClient(this.Configuration.BasePath);
            this.Client = this.ApiClient;
            this.AsynchronousClient = this.ApiClient;
            ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceClassesApi"/> class.
        /// </summary>
        /// <param name="client">An instance of HttpClient.</param>
        /// <param name="handler">An optional HttpClientHandler. Use this to set the client certificates and a proxy.</param>
        /// <returns></returns>
        public DeviceClassesApi(HttpClient client, HttpClientHandler handler = null) : this(client, (string)null, handler)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceClassesApi"/> class
        /// using a HttpClient.
        /// </summary>
        /// <param name="client">An instance of HttpClient.</param>
        /// <param name="basePath">The target service's base path in URL format.</param>
        /// <param name="handler">An optional HttpClientHandler. Use this to set the client certificates and a proxy.</param>
        /// <returns></returns>
        public DeviceClassesApi(HttpClient client, string basePath, HttpClientHandler handler = null)
        {
            if (client == null) throw new ArgumentNullException("client");

            this.Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(
                Jalsavo.ElementsHub.Client.Client.GlobalConfiguration.Instance,
                new Jalsavo.ElementsHub.Client.Client.Configuration { BasePath = basePath }
            );
            // The supplied HttpClient is wrapped in an ApiClient that Dispose will release.
            this.ApiClient = new Jalsavo.ElementsHub.Client.Client.ApiClient(client, this.Configuration.BasePath, handler);
            this.Client = this.ApiClient;
            this.AsynchronousClient = this.ApiClient;
            ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceClassesApi"/> class
        /// using a HttpClient, and a Configuration object.
        /// </summary>
        /// <param name="client">An instance of HttpClient.</param>
        /// <param name="configuration">An instance of Configuration.</param>
        /// <param name="handler">An optional HttpClientHandler. Use this to set the client certificates and a proxy.</param>
        /// <returns></returns>
        public DeviceClassesApi(HttpClient client, Jalsavo.ElementsHub.Client.Client.Configuration configuration, HttpClientHandler handler = null)
        {
            // Configuration is validated before client, which decides the reported parameter name
            // when both are null.
            if (configuration == null) throw new ArgumentNullException("configuration");
            if (client == null) throw new ArgumentNullException("client");
            this.Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(
                Jalsavo.ElementsHub.Client.Client.GlobalConfiguration.Instance,
                configuration
            );
            this.ApiClient = new Jalsavo.ElementsHub.Client.Client.ApiClient(client, this.Configuration.BasePath, handler);
            this.Client = this.ApiClient;
            this.AsynchronousClient = this.ApiClient;
            ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceClassesApi"/> class
        /// using a Configuration object and client instance.
        /// </summary>
        /// <param name="client">The client interface for synchronous API access.</param>
        /// <param name="asyncClient">The client interface for asynchronous API access.</param>
        /// <param name="configuration">The configuration object.</param>
        public DeviceClassesApi(ISynchronousClient client, IAsynchronousClient asyncClient, IReadableConfiguration configuration)
        {
            // Every dependency is mandatory here, since nothing is built on this path.
            if (client == null) throw new ArgumentNullException("client");
            if (asyncClient == null) throw new ArgumentNullException("asyncClient");
            if (configuration == null) throw new ArgumentNullException("configuration");

            // ApiClient stays null, so Dispose does not touch these injected clients.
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
            // Disposes only the ApiClient this instance holds. Injected clients remain the
            // caller's to release.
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
            // This reflects Configuration, which may no longer match the ApiClient's base path if
            // it was reassigned.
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
                // Reading the factory throws when it is multicast, for example after +=. Because
                // it is read on every request, all calls then fail.
                if (_exceptionFactory != null && _exceptionFactory.GetInvocationList().Length > 1)
                {
                    throw new InvalidOperationException("Multicast delegate for ExceptionFactory is unsupported.");
                }
                return _exceptionFactory;
            }
            // A null factory disables the exception check on responses.
            set { _exceptionFactory = value; }
        }


        /// <summary>
        /// Get devices with classes The capability to retrieve all available devices their identifying uri and human readable names. 
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <returns>List&lt;DeviceClass&gt;</returns>
        public List<Jalsavo.ElementsHub.Client.Model.DeviceClass> GetDeviceClasses()
        {
            // The list is returned without a status check of its own. Failures surface only
            // through the factory.
            Jalsavo.ElementsHub.Client.Client.ApiResponse<List<Jalsavo.ElementsHub.Client.Model.DeviceClass>> localVarResponse = GetDeviceClassesWithHttpInfo();
            return localVarResponse.Data;
        }

        /// <summary>
        /// Get devices with classes The capability to retrieve all available devices their identifying uri and human readable names. 
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <returns>ApiResponse of List&lt;DeviceClass&gt;</returns>
        public Jalsavo.ElementsHub.Client.Client.ApiResponse<List<Jalsavo.ElementsHub.Client.Model.DeviceClass>> GetDeviceClassesWithHttpInfo()
        {
            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            // A GET without a body has no content types to offer.
            string[] _contentTypes = new string[] {
            };

            // to determine the Content-Type header
            string _contentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (_contentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", _contentType);

            // to determine the Accept header
            string[] _accepts = new string[] {
                "application/json"};
            string _accept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (_accept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", _accept);

            // make the HTTP request
            var localVarResponse = this.Client.Get<List<Jalsavo.ElementsHub.Client.Model.DeviceClass>>("/v1/device-classes", localVarRequestOptions, this.Configuration);


            // The getter is evaluated after the request has completed, so a multicast factory
            // fails only once the call has gone out.
            if (ExceptionFactory != null)
            {
                // The name "GetDeviceClasses" is shared by the sync and async variants.
                Exception _exception = ExceptionFactory("GetDeviceClasses", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Get devices with classes The capability to retrieve all available devices their identifying uri and human readable names. 
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of List&lt;DeviceClass&gt;</returns>
        public async System.Threading.Tasks.Task<List<Jalsavo.ElementsHub.Client.Model.DeviceClass>> GetDeviceClassesAsync(System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            // ConfigureAwait(false) keeps blocking callers from deadlocking on a captured context.
            Jalsavo.ElementsHub.Client.Client.ApiResponse<List<Jalsavo.ElementsHub.Client.Model.DeviceClass>> localVarResponse = await GetDeviceClassesWithHttpInfoAsync(cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <summary>
        /// Get devices with classes The capability to retrieve all available devices their identifying uri and human readable names. 
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (List&lt;DeviceClass&gt;)</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<List<Jalsavo.ElementsHub.Client.Model.DeviceClass>>> GetDeviceClassesWithHttpInfoAsync(System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            string[] _contentTypes = new string[] {
            };

            // to determine the Content-Type header
            string _contentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (_contentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", _contentType);

            // to determine the Accept header
            string[] _accepts = new string[] {
                "application/json"};
            string _accept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (_accept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", _accept);

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.GetAsync<List<Jalsavo.ElementsHub.Client.Model.DeviceClass>>("/v1/device-classes", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);


            // Same factory check as the sync path, applied to the async response.
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("GetDeviceClasses", localVarResponse);
                if (_exception != null) throw _exception;
            }

            // The full response is returned for callers that need the status or headers.
            return localVarResponse;
        }

    }
}
