/*
 * Declares the client contract for measurement runs on a device. Callers can start, stop and query
 * runs, list and fetch run deliveries, confirm a delivery, and stream run events. Runs are
 * addressed by device id and run id, and deliveries add a long sequence. Each call has a plain
 * form and a WithHttpInfo form returning ApiResponse. The async interface repeats the set with an
 * optional CancellationToken, and IMeasurementRunsApi combines both.
 */
using System;
using System.Collections.Generic;
using Jalsavo.ElementsHub.Client.Client;
using Jalsavo.ElementsHub.Client.Model;

namespace Jalsavo.ElementsHub.Client.Api
{
    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    public interface IMeasurementRunsApiSync : IApiAccessor
    {
        /// <summary>
        /// Confirms one delivery, identified by run id and its long sequence, and reports the
        /// outcome only as a bool.
        /// </summary>
        bool ConfirmMeasurementRunDelivery(string deviceId, string runId, long sequence);

        Jalsavo.ElementsHub.Client.Client.ApiResponse<bool> ConfirmMeasurementRunDeliveryWithHttpInfo(string deviceId, string runId, long sequence);

        /// <summary>
        /// Returns the MeasurementRunStatus of one run on the device.
        /// </summary>
        Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus GetMeasurementRun(string deviceId, string runId);

        Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus> GetMeasurementRunWithHttpInfo(string deviceId, string runId);

        /// <summary>
        /// Returns the deliveries as long values, the same type as the sequence parameter of
        /// GetMeasurementRunDelivery and ConfirmMeasurementRunDelivery.
        /// </summary>
        List<long> GetMeasurementRunDeliveries(string deviceId, string runId);

        Jalsavo.ElementsHub.Client.Client.ApiResponse<List<long>> GetMeasurementRunDeliveriesWithHttpInfo(string deviceId, string runId);

        /// <summary>
        /// Returns the delivery content as a FileParameter rather than as a parsed model.
        /// </summary>
        Jalsavo.ElementsHub.Client.Client.FileParameter GetMeasurementRunDelivery(string deviceId, string runId, long sequence);

        Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Client.FileParameter> GetMeasurementRunDeliveryWithHttpInfo(string deviceId, string runId, long sequence);

        /// <summary>
        /// Takes only the device id and returns a list of MeasurementRunStatus for that device's
        /// runs.
        /// </summary>
        List<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus> GetMeasurementRuns(string deviceId);

        Jalsavo.ElementsHub.Client.Client.ApiResponse<List<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus>> GetMeasurementRunsWithHttpInfo(string deviceId);

        /// <summary>
        /// The start request is nullable and defaults to null. The run's state comes back as a
        /// MeasurementRunStatus.
        /// </summary>
        Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus StartMeasurementRun(string deviceId, StartMeasurementRunRequest? startMeasurementRunRequest = default);

        Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus> StartMeasurementRunWithHttpInfo(string deviceId, StartMeasurementRunRequest? startMeasurementRunRequest = default);

        /// <summary>
        /// Stopping returns a MeasurementRunStatus rather than void, so the caller gets the run's
        /// state after the call.
        /// </summary>
        Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus StopMeasurementRun(string deviceId, string runId);

        Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus> StopMeasurementRunWithHttpInfo(string deviceId, string runId);

        /// <summary>
        /// Returns nothing, and after is an optional nullable long. The response is only reachable
        /// through StreamMeasurementRunEventsWithHttpInfo, as an ApiResponse of object.
        /// </summary>
        void StreamMeasurementRunEvents(string deviceId, string runId, long? after = default);

        Jalsavo.ElementsHub.Client.Client.ApiResponse<object> StreamMeasurementRunEventsWithHttpInfo(string deviceId, string runId, long? after = default);
    }

    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    public interface IMeasurementRunsApiAsync : IApiAccessor
    {
        /// <summary>
        /// Async forms take the same arguments plus a CancellationToken that defaults to none.
        /// </summary>
        System.Threading.Tasks.Task<bool> ConfirmMeasurementRunDeliveryAsync(string deviceId, string runId, long sequence, System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<bool>> ConfirmMeasurementRunDeliveryWithHttpInfoAsync(string deviceId, string runId, long sequence, System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus> GetMeasurementRunAsync(string deviceId, string runId, System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus>> GetMeasurementRunWithHttpInfoAsync(string deviceId, string runId, System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<List<long>> GetMeasurementRunDeliveriesAsync(string deviceId, string runId, System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<List<long>>> GetMeasurementRunDeliveriesWithHttpInfoAsync(string deviceId, string runId, System.Threading.CancellationToken cancellationToken = default);

        /// <summary>
        /// Async fetch of one delivery by sequence, yielding a FileParameter.
        /// </summary>
        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.FileParameter> GetMeasurementRunDeliveryAsync(string deviceId, string runId, long sequence, System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Client.FileParameter>> GetMeasurementRunDeliveryWithHttpInfoAsync(string deviceId, string runId, long sequence, System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<List<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus>> GetMeasurementRunsAsync(string deviceId, System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<List<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus>>> GetMeasurementRunsWithHttpInfoAsync(string deviceId, System.Threading.CancellationToken cancellationToken = default);

        /// <summary>
        /// Because the request is optional, passing only a token after the device id needs a named
        /// argument.
        /// </summary>
        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus> StartMeasurementRunAsync(string deviceId, StartMeasurementRunRequest? startMeasurementRunRequest = default, System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus>> StartMeasurementRunWithHttpInfoAsync(string deviceId, StartMeasurementRunRequest? startMeasurementRunRequest = default, System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus> StopMeasurementRunAsync(string deviceId, string runId, System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Model.MeasurementRunStatus>> StopMeasurementRunWithHttpInfoAsync(string deviceId, string runId, System.Threading.CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns a bare Task with no result, matching the void sync event stream call.
        /// </summary>
        System.Threading.Tasks.Task StreamMeasurementRunEventsAsync(string deviceId, string runId, long? after = default, System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<object>> StreamMeasurementRunEventsWithHttpInfoAsync(string deviceId, string runId, long? after = default, System.Threading.CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    public interface IMeasurementRunsApi : IMeasurementRunsApiSync, IMeasurementRunsApiAsync
    {
    }
}
