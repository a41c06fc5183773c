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
    public interface IAppUpdatesApiSync : IApiAccessor
    {
        #region Synchronous Operations
        /// <summary>
        /// Apply Update
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="action"> (optional)</param>
        /// <returns>AppUpdateInfoDtoV1</returns>
        AppUpdateInfoDtoV1 ApplyUpdate(Model.AppUpdateActions? action = default(Model.AppUpdateActions?));

        /// <summary>
        /// Apply Update
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="action"> (optional)</param>
        /// <returns>ApiResponse of AppUpdateInfoDtoV1</returns>
        Jalsavo.ElementsHub.Client.Client.ApiResponse<AppUpdateInfoDtoV1> ApplyUpdateWithHttpInfo(Model.AppUpdateActions? action = default(Model.AppUpdateActions?));
        /// <summary>
        /// Get Update Info
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <returns>AppUpdateInfoDtoV1</returns>
        AppUpdateInfoDtoV1 GetUpdateInfo();

        /// <summary>
        /// Get Update Info
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <returns>ApiResponse of AppUpdateInfoDtoV1</returns>
        Jalsavo.ElementsHub.Client.Client.ApiResponse<AppUpdateInfoDtoV1> GetUpdateInfoWithHttpInfo();
        #endregion Synchronous Operations
    }

    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    public interface IAppUpdatesApiAsync : IApiAccessor
    {
        #region Asynchronous Operations
        /// <summary>
        /// Apply Update
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="action"> (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of AppUpdateInfoDtoV1</returns>
        System.Threading.Tasks.Task<AppUpdateInfoDtoV1> ApplyUpdateAsync(Model.AppUpdateActions? action = default(Model.AppUpdateActions?), System.Threading.CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Apply Update
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="action"> (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (AppUpdateInfoDtoV1)</returns>
        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<AppUpdateInfoDtoV1>> ApplyUpdateWithHttpInfoAsync(Model.AppUpdateActions? action = default(Model.AppUpdateActions?), System.Threading.CancellationToken cancellationToken = default(CancellationToken));
        /// <summary>
        /// Get Update Info
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of AppUpdateInfoDtoV1</returns>
        System.Threading.Tasks.Task<AppUpdateInfoDtoV1> GetUpdateInfoAsync(System.Threading.CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Get Update Info
        /// </summary>
        /// <exception cref="Jalsavo.ElementsHub.Client.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (AppUpdateInfoDtoV1)</returns>
        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<AppUpdateInfoDtoV1>> GetUpdateInfoWithHttpInfoAsync(System.Threading.CancellationToken cancellationToken = default(CancellationToken));
        #endregion Asynchronous Operations
    }
}
