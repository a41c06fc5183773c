using System;
using System.Collections.Generic;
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
    public class LicencesApi : IDisposable, ILicencesApi
    {
        /// <summary>
        /// Starts as a factory that always returns null, so no exception is raised until a
        /// constructor replaces it with the default factory.
        /// </summary>
        private ExceptionFactory _exceptionFactory = (name, response) => null;

        /// <summary>
        /// Initializes a new instance of the <see cref="LicencesApi"/> class
        /// using GlobalConfiguration.Instance
        /// </summary>
        public LicencesApi() : this((string)null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LicencesApi"/> class
        /// using GlobalConfiguration.Instance
        /// </summary>
        /// <param name="basePath">The base path</param>
        public LicencesApi(string basePath)
        {
            // The merge takes the global configuration as the base and lays this instance's
            // settings over it, so a null base path falls back to the global one.
            this.Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(
                GlobalConfiguration.Instance,
                new Client.Configuration { BasePath = basePath }
            );
            // This instance builds its own ApiClient here, so Dispose will dispose it later.
            this.ApiClient = new Client.ApiClient(this.Configuration.BasePath);
            // One ApiClient object serves both the synchronous and the asynchronous calls.
            this.Client = this.ApiClient;
            this.AsynchronousClient = this.ApiClient;
            this.ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LicencesApi"/> class
        /// using a Configuration object
        /// </summary>
        /// <param name="configuration">An instance of Configuration</param>
        public LicencesApi(Client.Configuration configuration)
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
        /// Initializes a new instance of the <see cref="LicencesApi"/> class
        /// using a HttpClient
        /// </summary>
        /// <param name="client">An instance of HttpClient</param>
        /// <param name="handler">An optional HttpClientHandler</param>
        public LicencesApi(HttpClient client, HttpClientHandler handler = null) : this(client, (string)null, handler)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LicencesApi"/> class
        /// using a HttpClient and a base path
        /// </summary>
        /// <param name="client">An instance of HttpClient</param>
        /// <param name="basePath">The base path</param>
        /// <param name="handler">An optional HttpClientHandler</param>
        public LicencesApi(HttpClient client, string basePath, HttpClientHandler handler = null)
        {
            // Only the client is checked. A null base path is allowed and falls back to the global
            // configuration in the merge.
            if (client == null) throw new ArgumentNullException("client");

            this.Configuration = Jalsavo.ElementsHub.Client.Client.Configuration.MergeConfigurations(
                GlobalConfiguration.Instance,
                new Client.Configuration { BasePath = basePath }
            );
            // The caller owns the HttpClient and the handler. They go to ApiClient, but disposing
            // this ApiClient through Dispose still disposes the ApiClient that wraps them.
            this.ApiClient = new Client.ApiClient(client, this.Configuration.BasePath, handler);
            this.Client = this.ApiClient;
            this.AsynchronousClient = this.ApiClient;
            this.ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LicencesApi"/> class
        /// using a HttpClient and a Client.Configuration object
        /// </summary>
        /// <param name="client">An instance of HttpClient</param>
        /// <param name="configuration">An instance of Configuration</param>
        /// <param name="handler">An optional HttpClientHandler</param>
        public LicencesApi(HttpClient client, Client.Configuration configuration, HttpClientHandler handler = null)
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
        /// Initializes a new instance of the <see cref="LicencesApi"/> class
        /// using a Configuration object and client instance.
        /// </summary>
        /// <param name="client">The client interface for synchronous API access.</param>
        /// <param name="asyncClient">The client interface for asynchronous API access.</param>
        /// <param name="configuration">The configuration object.</param>
        public LicencesApi(ISynchronousClient client, IAsynchronousClient asyncClient, IReadableConfiguration configuration)
        {
            // This constructor creates no ApiClient, so ApiClient stays null and Dispose does
            // nothing. The caller keeps ownership of both clients.
            if (client == null) throw new ArgumentNullException("client");
            if (asyncClient == null) throw new ArgumentNullException("asyncClient");
            if (configuration == null) throw new ArgumentNullException("configuration");

            this.Client = client;
            this.AsynchronousClient = asyncClient;
            // The configuration is used as given and is not merged with the global instance.
            this.Configuration = configuration;
            this.ExceptionFactory = Jalsavo.ElementsHub.Client.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Disposes resources if they were created by us
        /// </summary>
        public void Dispose()
        {
            // When a caller has supplied its own clients, ApiClient is null and nothing is
            // disposed.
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
            // This reads the merged configuration, which may be the global base path, and not the
            // path passed to the constructor.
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
                // A multicast delegate would only return the last factory's exception, so any
                // combined delegate is rejected when it is read. Every API call reads this
                // property, so a combined delegate makes every call throw
                // InvalidOperationException.
                if (_exceptionFactory != null && _exceptionFactory.GetInvocationList().Length > 1)
                {
                    throw new InvalidOperationException("Multicast delegate for ExceptionFactory is unsupported.");
                }
                return _exceptionFactory;
            }
            // Null is accepted and turns off exception mapping. Failed responses are then returned
            // to the caller without an exception.
            set { _exceptionFactory = value; }
        }

        /// <summary>
        /// Returns the registered licence sources.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <returns>List&lt;LicenceSource&gt;</returns>
        public List<LicenceSource> GetSources()
        {
            // The status and headers are dropped here. Only the deserialized list is returned, and
            // it can be null when the body is empty.
            ApiResponse<List<LicenceSource>> localVarResponse = GetSourcesWithHttpInfo();
            return localVarResponse.Data;
        }

        /// <summary>
        /// Returns the registered licence sources.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <returns>ApiResponse of List&lt;LicenceSource&gt;</returns>
        public ApiResponse<List<LicenceSource>> GetSourcesWithHttpInfo()
        {
            RequestOptions localVarRequestOptions = new RequestOptions();

            // to determine the Content-Type header
            string[] _contentTypes = new string[] {
            };
            // The content-type list is empty because a GET sends no body. The header is added only
            // when the selector returns a value.
            string localVarRequestContentType = ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarRequestContentType != null)
            {
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarRequestContentType);
            }

            // to determine the Accept header
            String[] _accepts = new String[] {
                    "application/json"
                };
            // The header is added only when the selector picks a value, so an empty list means no
            // Accept header is sent.
            String localVarRequestAccept = ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarRequestAccept != null)
            {
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarRequestAccept);
            }

            // The factory runs after the call returns, so error statuses reach the caller as the
            // exception it produces, not as a failed call.
            var localVarResponse = this.Client.Get<List<LicenceSource>>("/v1/licence-sources", localVarRequestOptions, this.Configuration);
            if (ExceptionFactory != null)
            {
                // The operation name passed here lets the factory name the failing operation in
                // its message.
                Exception _exception = ExceptionFactory("GetSources", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Returns the registered licence sources.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of List&lt;LicenceSource&gt;</returns>
        public async System.Threading.Tasks.Task<List<LicenceSource>> GetSourcesAsync(System.Threading.CancellationToken cancellationToken = default)
        {
            // ConfigureAwait(false) keeps the continuation off the caller's synchronization
            // context.
            ApiResponse<List<LicenceSource>> localVarResponse = await GetSourcesWithHttpInfoAsync(cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <summary>
        /// Returns the registered licence sources.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (List&lt;LicenceSource&gt;)</returns>
        public async System.Threading.Tasks.Task<ApiResponse<List<LicenceSource>>> GetSourcesWithHttpInfoAsync(System.Threading.CancellationToken cancellationToken = default)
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
                    "application/json"
                };
            String localVarRequestAccept = ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarRequestAccept != null)
            {
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarRequestAccept);
            }

            // The cancellation token goes only to the HTTP call. The exception check below runs
            // after the response has arrived.
            var localVarResponse = await this.AsynchronousClient.GetAsync<List<LicenceSource>>("/v1/licence-sources", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("GetSources", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Returns the source
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="registerLicenceSourceRequest">The registered source in its name form. (optional)</param>
        /// <returns>LicenceSource</returns>
        public LicenceSource RegisterSource(RegisterLicenceSourceRequest? registerLicenceSourceRequest = default)
        {
            // A null request is allowed, so the call can go out with no body. What the hub does
            // with that is up to the service.
            ApiResponse<LicenceSource> localVarResponse = RegisterSourceWithHttpInfo(registerLicenceSourceRequest);
            return localVarResponse.Data;
        }

        /// <summary>
        /// Returns the source
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="registerLicenceSourceRequest">The registered source in its name form. (optional)</param>
        /// <returns>ApiResponse of LicenceSource</returns>
        public ApiResponse<LicenceSource> RegisterSourceWithHttpInfo(RegisterLicenceSourceRequest? registerLicenceSourceRequest = default)
        {
            RequestOptions localVarRequestOptions = new RequestOptions();

            // to determine the Content-Type header
            string[] _contentTypes = new string[] {
                        "application/json",
                        "text/json",
                        "application/*+json"
                    };
            // Of the three JSON media types, the selector decides which single Content-Type is
            // sent.
            string localVarRequestContentType = ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarRequestContentType != null)
            {
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarRequestContentType);
            }

            // to determine the Accept header
            String[] _accepts = new String[] {
                    "application/json",
                    "text/plain",
                    "text/json"
                };
            // text/plain is accepted as well as JSON, but the result is still deserialized as a
            // LicenceSource.
            String localVarRequestAccept = ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarRequestAccept != null)
            {
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarRequestAccept);
            }

            // The request object becomes the body and is serialized as JSON when the request is
            // built.
            localVarRequestOptions.Data = registerLicenceSourceRequest;

            // Registering uses PUT on the same path that GET lists and DELETE removes, so only the
            // method tells the three operations apart.
            var localVarResponse = this.Client.Put<LicenceSource>("/v1/licence-sources", localVarRequestOptions, this.Configuration);
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("RegisterSource", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Returns the source
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="registerLicenceSourceRequest">The registered source in its name form. (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of LicenceSource</returns>
        public async System.Threading.Tasks.Task<LicenceSource> RegisterSourceAsync(RegisterLicenceSourceRequest? registerLicenceSourceRequest = default, System.Threading.CancellationToken cancellationToken = default)
        {
            // Only Data is returned. Callers who need the status code should use the WithHttpInfo
            // overload.
            ApiResponse<LicenceSource> localVarResponse = await RegisterSourceWithHttpInfoAsync(registerLicenceSourceRequest, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <summary>
        /// Returns the source
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="registerLicenceSourceRequest">The registered source in its name form. (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (LicenceSource)</returns>
        public async System.Threading.Tasks.Task<ApiResponse<LicenceSource>> RegisterSourceWithHttpInfoAsync(RegisterLicenceSourceRequest? registerLicenceSourceRequest = default, System.Threading.CancellationToken cancellationToken = default)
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
                    "application/json",
                    "text/plain",
                    "text/json"
                };
            String localVarRequestAccept = ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarRequestAccept != null)
            {
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarRequestAccept);
            }

            localVarRequestOptions.Data = registerLicenceSourceRequest;

            // The request body and the Accept header here match the synchronous
            // RegisterSourceWithHttpInfo, so both overloads send the same request.
            var localVarResponse = await this.AsynchronousClient.PutAsync<LicenceSource>("/v1/licence-sources", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("RegisterSource", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Removes the supplied source from being registered.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="registerLicenceSourceRequest">The source in it&#39;s string form. (optional)</param>
        public void UnregisterSource(RegisterLicenceSourceRequest? registerLicenceSourceRequest = default)
        {
            // The response is discarded. Failures surface only through the exception factory.
            UnregisterSourceWithHttpInfo(registerLicenceSourceRequest);
        }

        /// <summary>
        /// Removes the supplied source from being registered.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="registerLicenceSourceRequest">The source in it&#39;s string form. (optional)</param>
        /// <returns>ApiResponse of Object(void)</returns>
        public ApiResponse<Object> UnregisterSourceWithHttpInfo(RegisterLicenceSourceRequest? registerLicenceSourceRequest = default)
        {
            RequestOptions localVarRequestOptions = new RequestOptions();

            // to determine the Content-Type header
            string[] _contentTypes = new string[] {
                        "application/json",
                        "text/json",
                        "application/*+json"
                    };
            // The JSON Content-Type is kept because this DELETE carries a request body.
            string localVarRequestContentType = ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarRequestContentType != null)
            {
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarRequestContentType);
            }

            // to determine the Accept header
            String[] _accepts = new String[] {
                        "text/plain",
                        "application/json",
                        "text/json"
                    };
            // text/plain is listed first here, unlike the register call. The selector still
            // decides which value is sent.
            String localVarRequestAccept = ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarRequestAccept != null)
            {
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarRequestAccept);
            }

            // The source is sent in the body of the DELETE, not in the path, so the request needs
            // a client and server that accept a DELETE body.
            localVarRequestOptions.Data = registerLicenceSourceRequest;

            // The response type is Object because the operation returns nothing the caller uses.
            var localVarResponse = this.Client.Delete<Object>("/v1/licence-sources", localVarRequestOptions, this.Configuration);
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("UnregisterSource", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Removes the supplied source from being registered.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="registerLicenceSourceRequest">The source in it&#39;s string form. (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of void</returns>
        public async System.Threading.Tasks.Task UnregisterSourceAsync(RegisterLicenceSourceRequest? registerLicenceSourceRequest = default, System.Threading.CancellationToken cancellationToken = default)
        {
            // Awaited so that exceptions from the factory reach the caller of this task.
            await UnregisterSourceWithHttpInfoAsync(registerLicenceSourceRequest, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Removes the supplied source from being registered.
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="registerLicenceSourceRequest">The source in it&#39;s string form. (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse</returns>
        public async System.Threading.Tasks.Task<ApiResponse<Object>> UnregisterSourceWithHttpInfoAsync(RegisterLicenceSourceRequest? registerLicenceSourceRequest = default, System.Threading.CancellationToken cancellationToken = default)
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
                        "text/plain",
                        "application/json",
                        "text/json"
                    };
            String localVarRequestAccept = ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarRequestAccept != null)
            {
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarRequestAccept);
            }

            localVarRequestOptions.Data = registerLicenceSourceRequest;

            // The request is built the same way as the synchronous DELETE, body included.
            var localVarResponse = await this.AsynchronousClient.DeleteAsync<Object>("/v1/licence-sources", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("UnregisterSource", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }
    }
}
