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
    public class DeveloperApi : IDisposable, IDeveloperApi, IDeveloperApiSync, Jalsavo.ElementsHub.Client.Client.IApiAccessor, IDeveloperApiAsync
    {
        /// <summary>
        /// The initial factory returns null for every call, so it never turns a response into an
        /// exception. Every constructor replaces it with the default factory, so this value only
        /// matters if the property is later set back to it.
        /// </summary>
        private Jalsavo.ElementsHub.Client.Client.ExceptionFactory _exceptionFactory = (name, response) => null;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeveloperApi"/> class
        /// using Configuration object
        /// </summary>
        /// <returns></returns>
        public DeveloperApi() : this((string)null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeveloperApi"/> class
        /// using Configuration object
        /// </summary>
        /// <param name="basePath">The target service's base path in URL format.</param>
        /// <returns></returns>
        public DeveloperApi(string basePath)
        {
            // The per-instance settings are merged over the global instance. The default
            // constructor passes a null base path here, so the merge decides which base path
            // applies.
            this.Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(
                Jalsavo.ElementsHub.Client.Client.GlobalConfiguration.Instance,
                new Jalsavo.ElementsHub.Client.Client.Configuration { BasePath = basePath }
            );
            // The ApiClient is built from the merged base path at construction time. Later changes
            // to Configuration do not rebuild it.
            this.ApiClient = new Jalsavo.ElementsHub.Client.Client.ApiClient(this.Configuration.BasePath);
            // Both the sync and async paths share this one ApiClient. Disposing the API therefore
            // closes both.
            this.Client = this.ApiClient;
            this.AsynchronousClient = this.ApiClient;
            // Installs the shared default factory, so failed responses surface as exceptions
            // unless a caller swaps the hook.
            this.ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeveloperApi"/> class
        /// using a Configuration object.
        /// </summary>
        /// <param name="configuration">An instance of Configuration.</param>
        /// <returns></returns>
        public DeveloperApi(Jalsavo.ElementsHub.Client.Client.Configuration configuration)
        {
            // The null check runs before the merge, so a missing configuration fails here rather
            // than inside MergeConfigurations.
            if (configuration == null) throw new ArgumentNullException("configuration");

            // The caller's configuration is merged with the global instance rather than used as
            // is.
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
        /// Initializes a new instance of the <see cref="DeveloperApi"/> class.
        /// </summary>
        /// <param name="client">An instance of HttpClient.</param>
        /// <param name="handler">An optional HttpClientHandler. Use this to set the client certificates and a proxy.</param>
        /// <returns></returns>
        public DeveloperApi(HttpClient client, HttpClientHandler handler = null) : this(client, (string)null, handler)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeveloperApi"/> class
        /// using a HttpClient.
        /// </summary>
        /// <param name="client">An instance of HttpClient.</param>
        /// <param name="basePath">The target service's base path in URL format.</param>
        /// <param name="handler">An optional HttpClientHandler. Use this to set the client certificates and a proxy.</param>
        /// <returns></returns>
        public DeveloperApi(HttpClient client, string basePath, HttpClientHandler handler = null)
        {
            // A caller-supplied HttpClient is required. Only the handler is optional.
            if (client == null) throw new ArgumentNullException("client");

            this.Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(
                Jalsavo.ElementsHub.Client.Client.GlobalConfiguration.Instance,
                new Jalsavo.ElementsHub.Client.Client.Configuration { BasePath = basePath }
            );
            // The caller's HttpClient is wrapped by the ApiClient, which this API later disposes.
            this.ApiClient = new Jalsavo.ElementsHub.Client.Client.ApiClient(client, this.Configuration.BasePath, handler);
            this.Client = this.ApiClient;
            this.AsynchronousClient = this.ApiClient;
            ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeveloperApi"/> class
        /// using a HttpClient, and a Configuration object.
        /// </summary>
        /// <param name="client">An instance of HttpClient.</param>
        /// <param name="configuration">An instance of Configuration.</param>
        /// <param name="handler">An optional HttpClientHandler. Use this to set the client certificates and a proxy.</param>
        /// <returns></returns>
        public DeveloperApi(HttpClient client, Jalsavo.ElementsHub.Client.Client.Configuration configuration, HttpClientHandler handler = null)
        {
            // Configuration is checked before client, so when both are null the reported parameter
            // is "configuration".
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
        /// Initializes a new instance of the <see cref="DeveloperApi"/> class
        /// using a Configuration object and client instance.
        /// </summary>
        /// <param name="client">The client interface for synchronous API access.</param>
        /// <param name="asyncClient">The client interface for asynchronous API access.</param>
        /// <param name="configuration">The configuration object.</param>
        public DeveloperApi(ISynchronousClient client, IAsynchronousClient asyncClient, IReadableConfiguration configuration)
        {
            // All three are required, because this constructor takes them as they are instead of
            // building its own.
            if (client == null) throw new ArgumentNullException("client");
            if (asyncClient == null) throw new ArgumentNullException("asyncClient");
            if (configuration == null) throw new ArgumentNullException("configuration");

            // ApiClient stays null on this path. Dispose therefore leaves these caller-owned
            // clients untouched.
            this.Client = client;
            this.AsynchronousClient = asyncClient;
            // This configuration is used as given, with no merge with the global instance.
            this.Configuration = configuration;
            this.ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Disposes resources if they were created by us
        /// </summary>
        public void Dispose()
        {
            // Only an ApiClient created by a constructor, or assigned through the setter, is
            // disposed. Injected sync and async clients are not.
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
            // The base path is read from Configuration, not from the ApiClient. If Configuration
            // is replaced after construction, this can differ from the path requests actually use.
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
                // Combining factories with += makes a multicast delegate, and every later read
                // then throws. This getter runs on every request, so each call would fail with
                // InvalidOperationException.
                if (_exceptionFactory != null && _exceptionFactory.GetInvocationList().Length > 1)
                {
                    throw new InvalidOperationException("Multicast delegate for ExceptionFactory is unsupported.");
                }
                return _exceptionFactory;
            }
            // Setting null is allowed. Responses are then returned without any exception check.
            set { _exceptionFactory = value; }
        }


        /// <summary>
        /// Get all virtual cameras The capability to view all accessible virtual cameras.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <returns>List&lt;IdVirtualCamera&gt;</returns>
        public List<Jalsavo.ElementsHub.Client.Model.IdVirtualCamera> GetVirtualCameras()
        {
            // Data is returned whatever the status, so a factory that returns null for a failure
            // leaves the caller with whatever Data holds.
            Jalsavo.ElementsHub.Client.Client.ApiResponse<List<Jalsavo.ElementsHub.Client.Model.IdVirtualCamera>> localVarResponse = GetVirtualCamerasWithHttpInfo();
            return localVarResponse.Data;
        }

        /// <summary>
        /// Get all virtual cameras The capability to view all accessible virtual cameras.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <returns>ApiResponse of List&lt;IdVirtualCamera&gt;</returns>
        public Jalsavo.ElementsHub.Client.Client.ApiResponse<List<Jalsavo.ElementsHub.Client.Model.IdVirtualCamera>> GetVirtualCamerasWithHttpInfo()
        {
            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            // GET sends no body, so no content types are listed.
            string[] _contentTypes = new string[] {
            };

            // to determine the Content-Type header
            string _contentType = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            // The header is added only when a value comes back from the selection.
            if (_contentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", _contentType);

            // to determine the Accept header
            string[] _accepts = new string[] {
                "application/json"};
            string _accept = Jalsavo.ElementsHub.Client.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (_accept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", _accept);

            // make the HTTP request
            var localVarResponse = this.Client.Get<List<Jalsavo.ElementsHub.Client.Model.IdVirtualCamera>>("/v1/developer/id-virtual-cameras", localVarRequestOptions, this.Configuration);


            // The property getter runs here and again on the next line. A multicast factory throws
            // at this point, after the request has already been sent.
            if (ExceptionFactory != null)
            {
                // The operation name passed in lets one shared factory tell calls apart. The async
                // variant passes the same name.
                Exception _exception = ExceptionFactory("GetVirtualCameras", localVarResponse);
                if (_exception != null) throw _exception;
            }

            // The full response, including status and headers, goes back to the caller once the
            // factory has raised nothing.
            return localVarResponse;
        }

        /// <summary>
        /// Get all virtual cameras The capability to view all accessible virtual cameras.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of List&lt;IdVirtualCamera&gt;</returns>
        public async System.Threading.Tasks.Task<List<Jalsavo.ElementsHub.Client.Model.IdVirtualCamera>> GetVirtualCamerasAsync(System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            // ConfigureAwait(false) keeps the continuation off the caller's context. This avoids
            // deadlocks when callers block on the task.
            Jalsavo.ElementsHub.Client.Client.ApiResponse<List<Jalsavo.ElementsHub.Client.Model.IdVirtualCamera>> localVarResponse = await GetVirtualCamerasWithHttpInfoAsync(cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <summary>
        /// Get all virtual cameras The capability to view all accessible virtual cameras.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (List&lt;IdVirtualCamera&gt;)</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<List<Jalsavo.ElementsHub.Client.Model.IdVirtualCamera>>> GetVirtualCamerasWithHttpInfoAsync(System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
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
            var localVarResponse = await this.AsynchronousClient.GetAsync<List<Jalsavo.ElementsHub.Client.Model.IdVirtualCamera>>("/v1/developer/id-virtual-cameras", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);


            // Same check as the sync path. Cancellation surfaces from GetAsync before this point.
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("GetVirtualCameras", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Select a virtual camera scene The capability to select a scene for the specified virtual camera. 
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="serialNumber">The virtual camera device serial number</param>
        /// <param name="idVirtualCameraScene">The virtual camera scene object with selected id (optional)</param>
        /// <returns>IdVirtualCamera</returns>
        public Jalsavo.ElementsHub.Client.Model.IdVirtualCamera SelectScene(string serialNumber, Jalsavo.ElementsHub.Client.Model.IdVirtualCameraScene idVirtualCameraScene = default(Jalsavo.ElementsHub.Client.Model.IdVirtualCameraScene))
        {
            // Data may be default when the factory lets a failed response through.
            Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.IdVirtualCamera> localVarResponse = SelectSceneWithHttpInfo(serialNumber, idVirtualCameraScene);
            return localVarResponse.Data;
        }

        /// <summary>
        /// Select a virtual camera scene The capability to select a scene for the specified virtual camera. 
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="serialNumber">The virtual camera device serial number</param>
        /// <param name="idVirtualCameraScene">The virtual camera scene object with selected id (optional)</param>
        /// <returns>ApiResponse of IdVirtualCamera</returns>
        public Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.IdVirtualCamera> SelectSceneWithHttpInfo(string serialNumber, Jalsavo.ElementsHub.Client.Model.IdVirtualCameraScene idVirtualCameraScene = default(Jalsavo.ElementsHub.Client.Model.IdVirtualCameraScene))
        {
            // verify the required parameter 'serialNumber' is set
            if (serialNumber == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'serialNumber' when calling DeveloperApi->SelectScene");

            // A null serialNumber is rejected above with a local 400 ApiException before any
            // request is built. An empty string is not rejected.
            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            // These content types describe the JSON scene body sent with the PUT.
            string[] _contentTypes = new string[] {
                "application/json",
                "text/json",
                "application/*+json"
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

            // path parameter
            if (serialNumber != null)
            {
                // The key must match the {serialNumber} placeholder in the route below, or the
                // template is not filled.
                localVarRequestOptions.PathParameters.Add("serialNumber", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(serialNumber)); // path parameter
            }

            // set "requestBody" http body parameter
            localVarRequestOptions.Data = idVirtualCameraScene;

            // make the HTTP request
            var localVarResponse = this.Client.Put<Jalsavo.ElementsHub.Client.Model.IdVirtualCamera>("/v1/developer/id-virtual-cameras/{serialNumber}/scene", localVarRequestOptions, this.Configuration);


            // The factory sees the response under "SelectScene" in both the sync and async
            // variants.
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("SelectScene", localVarResponse);
                if (_exception != null) throw _exception;
            }

            // The response holds the camera as the service returns it after the scene change.
            return localVarResponse;
        }

        /// <summary>
        /// Select a virtual camera scene The capability to select a scene for the specified virtual camera. 
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="serialNumber">The virtual camera device serial number</param>
        /// <param name="idVirtualCameraScene">The virtual camera scene object with selected id (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of IdVirtualCamera</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Model.IdVirtualCamera> SelectSceneAsync(string serialNumber, Jalsavo.ElementsHub.Client.Model.IdVirtualCameraScene idVirtualCameraScene = default(Jalsavo.ElementsHub.Client.Model.IdVirtualCameraScene), System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            // ConfigureAwait(false) avoids resuming on the caller's context.
            Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.IdVirtualCamera> localVarResponse = await SelectSceneWithHttpInfoAsync(serialNumber, idVirtualCameraScene, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <summary>
        /// Select a virtual camera scene The capability to select a scene for the specified virtual camera. 
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="serialNumber">The virtual camera device serial number</param>
        /// <param name="idVirtualCameraScene">The virtual camera scene object with selected id (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (IdVirtualCamera)</returns>
        public async System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.IdVirtualCamera>> SelectSceneWithHttpInfoAsync(string serialNumber, Jalsavo.ElementsHub.Client.Model.IdVirtualCameraScene idVirtualCameraScene = default(Jalsavo.ElementsHub.Client.Model.IdVirtualCameraScene), System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            // verify the required parameter 'serialNumber' is set
            if (serialNumber == null)
                throw new Jalsavo.ElementsHub.Client.Client.ApiException(400, "Missing required parameter 'serialNumber' when calling DeveloperApi->SelectScene");

            // The null check above runs synchronously inside the async method, so the ApiException
            // surfaces through the returned task.
            Jalsavo.ElementsHub.Client.Client.RequestOptions localVarRequestOptions = new Jalsavo.ElementsHub.Client.Client.RequestOptions();

            string[] _contentTypes = new string[] {
                "application/json",
                "text/json",
                "application/*+json"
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

            // path parameter
            if (serialNumber != null)
            {
                // The key must match the {serialNumber} placeholder in the PUT route.
                localVarRequestOptions.PathParameters.Add("serialNumber", Jalsavo.ElementsHub.Client.Client.ClientUtils.ParameterToString(serialNumber)); // path parameter
            }

            // set "requestBody" http body parameter
            localVarRequestOptions.Data = idVirtualCameraScene;

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.PutAsync<Jalsavo.ElementsHub.Client.Model.IdVirtualCamera>("/v1/developer/id-virtual-cameras/{serialNumber}/scene", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);


            // Cancellation via the token ends the call before the factory sees any response.
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("SelectScene", localVarResponse);
                if (_exception != null) throw _exception;
            }

            // The full response is returned so callers can inspect status and headers.
            return localVarResponse;
        }

    }
}
