/*
 * Declares the measurement calls of the hub client as three interfaces: a blocking set, an
 * asynchronous set that also takes a CancellationToken, and IMeasurementsApi, which joins the two.
 * Each call comes in two forms. The plain form returns only the body read as T. The WithHttpInfo
 * form returns an ApiResponse<T>, which also carries the status code, the merged headers, the raw
 * text and any ErrorText. Every call takes a device id except the file decode, which uploads a
 * FileParameter. Through IApiAccessor, an implementation exposes a readable configuration and an
 * ExceptionFactory slot that turns a failed response into an exception.
 */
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
    public interface IMeasurementsApiSync : IApiAccessor
    {
        /// <summary>
        /// The file defaults to null. When it goes through ApiClient as a multipart part, its Name
        /// becomes the part's file name and its ContentType, if set, becomes the part's content
        /// type.
        /// </summary>
        DecodedMeasurementResponse DecodeRaeFile(Jalsavo.ElementsHub.Client.Client.FileParameter file = default(Jalsavo.ElementsHub.Client.Client.FileParameter));

        ApiResponse<DecodedMeasurementResponse> DecodeRaeFileWithHttpInfo(Jalsavo.ElementsHub.Client.Client.FileParameter file = default(Jalsavo.ElementsHub.Client.Client.FileParameter));

        /// <summary>
        /// With ApiClient, an empty success body is read as default, so this list can come back
        /// null rather than empty.
        /// </summary>
        List<DeviceCommandDefinition> GetAvailableMeasurementTriggers(string deviceId);

        ApiResponse<List<DeviceCommandDefinition>> GetAvailableMeasurementTriggersWithHttpInfo(string deviceId);

        List<MeasurementProfile> GetMeasurementProfiles(string deviceId);

        ApiResponse<List<MeasurementProfile>> GetMeasurementProfilesWithHttpInfo(string deviceId);

        /// <summary>
        /// ApiClient reads the whole body into memory before returning, so through it this call
        /// returns only after the server ends the response. The WithHttpInfo form's Data then holds
        /// whatever JSON the body had, or null for an empty body.
        /// </summary>
        void StreamMeasurements(string deviceId);

        Jalsavo.ElementsHub.Client.Client.ApiResponse<object> StreamMeasurementsWithHttpInfo(string deviceId);

        /// <summary>
        /// The result is binary. Through ApiClient, T = FileParameter gives a MemoryStream over the
        /// body, named from Content-Disposition or else "response". A null request gives ApiClient
        /// neither Data nor files, so no body is sent.
        /// </summary>
        Jalsavo.ElementsHub.Client.Client.FileParameter TriggerMeasurement(string deviceId, TriggerMeasurementRequest triggerMeasurementRequest = default(TriggerMeasurementRequest));

        ApiResponse<Jalsavo.ElementsHub.Client.Client.FileParameter> TriggerMeasurementWithHttpInfo(string deviceId, TriggerMeasurementRequest triggerMeasurementRequest = default(TriggerMeasurementRequest));
    }

    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    public interface IMeasurementsApiAsync : IApiAccessor
    {
        /// <summary>
        /// Same operations as the blocking set. In ApiClient the token is linked with the
        /// configured timeout, and either one can cancel the send.
        /// </summary>
        System.Threading.Tasks.Task<DecodedMeasurementResponse> DecodeRaeFileAsync(Jalsavo.ElementsHub.Client.Client.FileParameter file = default(Jalsavo.ElementsHub.Client.Client.FileParameter), System.Threading.CancellationToken cancellationToken = default(CancellationToken));

        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<DecodedMeasurementResponse>> DecodeRaeFileWithHttpInfoAsync(Jalsavo.ElementsHub.Client.Client.FileParameter file = default(Jalsavo.ElementsHub.Client.Client.FileParameter), System.Threading.CancellationToken cancellationToken = default(CancellationToken));

        System.Threading.Tasks.Task<List<DeviceCommandDefinition>> GetAvailableMeasurementTriggersAsync(string deviceId, System.Threading.CancellationToken cancellationToken = default(CancellationToken));

        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<List<DeviceCommandDefinition>>> GetAvailableMeasurementTriggersWithHttpInfoAsync(string deviceId, System.Threading.CancellationToken cancellationToken = default(CancellationToken));

        System.Threading.Tasks.Task<List<MeasurementProfile>> GetMeasurementProfilesAsync(string deviceId, System.Threading.CancellationToken cancellationToken = default(CancellationToken));

        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<List<MeasurementProfile>>> GetMeasurementProfilesWithHttpInfoAsync(string deviceId, System.Threading.CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Like the blocking form, this completes only once the whole body has been read, if it
        /// goes through ApiClient.
        /// </summary>
        System.Threading.Tasks.Task StreamMeasurementsAsync(string deviceId, System.Threading.CancellationToken cancellationToken = default(CancellationToken));

        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<object>> StreamMeasurementsWithHttpInfoAsync(string deviceId, System.Threading.CancellationToken cancellationToken = default(CancellationToken));

        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.FileParameter> TriggerMeasurementAsync(string deviceId, TriggerMeasurementRequest triggerMeasurementRequest = default(TriggerMeasurementRequest), System.Threading.CancellationToken cancellationToken = default(CancellationToken));

        System.Threading.Tasks.Task<Jalsavo.ElementsHub.Client.Client.ApiResponse<Jalsavo.ElementsHub.Client.Client.FileParameter>> TriggerMeasurementWithHttpInfoAsync(string deviceId, TriggerMeasurementRequest triggerMeasurementRequest = default(TriggerMeasurementRequest), System.Threading.CancellationToken cancellationToken = default(CancellationToken));
    }

    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    public interface IMeasurementsApi : IMeasurementsApiSync, IMeasurementsApiAsync
    {
    }
}
