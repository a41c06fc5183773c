/*
 * Declares the hub client's harvest calls in one interface, holding blocking forms and
 * Task-returning forms that also take a CancellationToken. Each call also has a WithHttpInfo
 * variant that returns ApiResponse<T> with the status, the headers and the raw text. The results
 * are a bool confirmation, a TamsHarvestBatchList, a binary FileParameter, a TamsLinkProbe, or
 * nothing for the event stream. Every call needs a device id, and some also need a measurement id.
 * The optional jobId, address, preferWired and after arguments all default to null, so the caller
 * can leave them out.
 */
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
    public interface ITamsHarvestApi : IApiAccessor
    {
        /// <summary>
        /// Through ApiClient, an empty success body is read as default(bool), which is false. So
        /// false here can mean a false answer or no body at all, and the WithHttpInfo form's
        /// RawContent tells the two apart.
        /// </summary>
        bool ConfirmHarvestDelivery(string deviceId, string measId, string jobId = null);

        Jalsavo.ElementsHub.Client.Client.ApiResponse<bool> ConfirmHarvestDeliveryWithHttpInfo(string deviceId, string measId, string jobId = null);

        /// <summary>
        /// A null address is distinct from an empty one. ClientUtils.ParameterToString turns both
        /// into an empty string if the value is passed through it.
        /// </summary>
        Jalsavo.ElementsHub.Client.Model.TamsHarvestBatchList GetHarvestBatches(string deviceId, string address = null);

        Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.TamsHarvestBatchList> GetHarvestBatchesWithHttpInfo(string deviceId, string address = null);

        /// <summary>
        /// Through ApiClient, the delivery comes back as a MemoryStream over the buffered body. The
        /// stream stays readable after the response is disposed, and the caller must dispose it.
        /// </summary>
        Jalsavo.ElementsHub.Client.Client.FileParameter GetHarvestDelivery(string deviceId, string measId, string jobId = null);

        Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Client.FileParameter> GetHarvestDeliveryWithHttpInfo(string deviceId, string measId, string jobId = null);

        /// <summary>
        /// The bool? keeps three states. ParameterToString writes true and false in lowercase and
        /// null as an empty string, not the .NET "True" or "False".
        /// </summary>
        Jalsavo.ElementsHub.Client.Model.TamsLinkProbe GetHarvestLink(string deviceId, string address = null, bool? preferWired = default(bool?));

        Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.TamsLinkProbe> GetHarvestLinkWithHttpInfo(string deviceId, string address = null, bool? preferWired = default(bool?));

        /// <summary>
        /// The void form drops the body. Through ApiClient it returns only after the server closes
        /// the response, because the body is read in full.
        /// </summary>
        void StreamHarvestEvents(string deviceId, string jobId = null, long? after = default(long?));

        Jalsavo.ElementsHub.Client.Client.ApiResponse<Object> StreamHarvestEventsWithHttpInfo(string deviceId, string jobId = null, long? after = default(long?));

        /// <summary>
        /// The async forms write the token default as `default`, which is CancellationToken.None.
        /// With ApiClient, only the configured timeout or HttpClient's own timeout can then stop
        /// the call.
        /// </summary>
        System.Threading.Tasks.Task<bool> ConfirmHarvestDeliveryAsync(string deviceId, string measId, string jobId = null, System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<bool>> ConfirmHarvestDeliveryWithHttpInfoAsync(string deviceId, string measId, string jobId = null, System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Model.TamsHarvestBatchList> GetHarvestBatchesAsync(string deviceId, string address = null, System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.TamsHarvestBatchList>> GetHarvestBatchesWithHttpInfoAsync(string deviceId, string address = null, System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.FileParameter> GetHarvestDeliveryAsync(string deviceId, string measId, string jobId = null, System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Client.FileParameter>> GetHarvestDeliveryWithHttpInfoAsync(string deviceId, string measId, string jobId = null, System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Model.TamsLinkProbe> GetHarvestLinkAsync(string deviceId, string address = null, bool? preferWired = default(bool?), System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.TamsLinkProbe>> GetHarvestLinkWithHttpInfoAsync(string deviceId, string address = null, bool? preferWired = default(bool?), System.Threading.CancellationToken cancellationToken = default);

        /// <summary>
        /// The after argument is a long?, so it is formatted with the invariant culture if it goes
        /// through ParameterToString, for example 1234 becomes "1234" with no group separators.
        /// </summary>
        System.Threading.Tasks.Task StreamHarvestEventsAsync(string deviceId, string jobId = null, long? after = default(long?), System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<Object>> StreamHarvestEventsWithHttpInfoAsync(string deviceId, string jobId = null, long? after = default(long?), System.Threading.CancellationToken cancellationToken = default);
    }
}
