/*
 * Turns a caller's list of metric identifiers into the kernel's metric-selection settings. Each
 * recognised id switches on one boolean flag of an AesthetixMetricIdsJson object. The object is
 * serialized to BSON with Newtonsoft.Json, and the bytes go to the kernel over the main socket as
 * a SETTINGS_REQUEST with the PARAMETERS subtype. Flags keep whatever defaults
 * AesthetixMetricIdsJson gives them, and nothing here turns a flag off. If the main socket has no
 * local endpoint, SendData sends nothing, so this call only has an effect after communications
 * have started.
 */
using Microsoft.Win32.SafeHandles;
using Jalsavo.SeltaVex.Extensions;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.SeltaVex.Services.Ioc;
using Jalsavo.SeltaVex.Services.Network;
using Jalsavo.SeltaVex.Services.Processes;
using Jalsavo.Sdk.Devices.Aesthetix.Business.DTOs;
using Jalsavo.Sdk.Devices.Aesthetix.Business.Errors;
using Jalsavo.Sdk.Devices.Aesthetix.Models;
using Jalsavo.Sdk.Devices.Business.Attributes;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Net.Sockets;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;

namespace Jalsavo.Sdk.Devices.Aesthetix.Business;

public partial class AesthetixKernelCommunications
{
    /// <summary>
    /// Sets out the list of metrics that should be calculated for the given module
    /// </summary>
    /// <param name="metricIDs"></param>
    public void ConfigureDeviceForModule(ObservableCollection<MetricIds> metricIDs)
    {
        // A fresh object per call means each call describes the complete set of metrics, and ids
        // sent in an earlier call are not kept. An empty collection therefore sends the object
        // with only its default values.
        var aesthetixMetricIdsJson = new AesthetixMetricIdsJson();
        // Duplicate ids in the collection just set the same flag twice.
        foreach (var metricID in metricIDs)
        {
            switch (metricID)
            {
                // Most cases map onto a flag of the same name, with two exceptions: ContrastHaze
                // sets Contrast and Surface sets SurfaceImage.
                case MetricIds.Bloom:
                    aesthetixMetricIdsJson.Bloom = true;
                    break;
                case MetricIds.Gloss:
                    aesthetixMetricIdsJson.Gloss = true;
                    break;
                case MetricIds.FastGloss:
                    aesthetixMetricIdsJson.FastGloss = true;
                    break;
                case MetricIds.Grit:
                    aesthetixMetricIdsJson.Grit = true;
                    break;
                case MetricIds.VisualGloss:
                    aesthetixMetricIdsJson.VisualGloss = true;
                    break;
                case MetricIds.ShadeImages:
                    aesthetixMetricIdsJson.ShadeImages = true;
                    break;
                case MetricIds.Sharpness:
                    aesthetixMetricIdsJson.Sharpness = true;
                    break;
                case MetricIds.Haze:
                    aesthetixMetricIdsJson.Haze = true;
                    break;
                case MetricIds.ContrastHaze:
                    aesthetixMetricIdsJson.Contrast = true;
                    break;
                case MetricIds.VisualContrast:
                    aesthetixMetricIdsJson.VisualContrast = true;
                    break;
                case MetricIds.VisualHaze:
                    aesthetixMetricIdsJson.VisualHaze = true;
                    break;
                case MetricIds.Surface:
                    aesthetixMetricIdsJson.SurfaceImage = true;
                    break;
                case MetricIds.Sparkle:
                    aesthetixMetricIdsJson.Sparkle = true;
                    break;
                case MetricIds.Cell:
                    aesthetixMetricIdsJson.Cell = true;
                    break;
                case MetricIds.Roughness:
                    aesthetixMetricIdsJson.Roughness = true;
                    break;
                case MetricIds.CrossCut:
                    aesthetixMetricIdsJson.CrossCut = true;
                    break;
                case MetricIds.Waviness:
                    aesthetixMetricIdsJson.Waviness = true;
                    break;
                case MetricIds.PciWaviness:
                    aesthetixMetricIdsJson.PciWaviness = true;
                    break;
                case MetricIds.Tension:
                    aesthetixMetricIdsJson.Tension = true;
                    break;
                case MetricIds.Spot:
                    aesthetixMetricIdsJson.Spot = true;
                    break;
                case MetricIds.ScratchLinear:
                    aesthetixMetricIdsJson.ScratchLinear = true;
                    break;
                case MetricIds.ScratchRadial:
                    aesthetixMetricIdsJson.ScratchRadial = true;
                    break;
                case MetricIds.Drill:
                    aesthetixMetricIdsJson.Drill = true;
                    break;
                case MetricIds.MicroPeaks:
                    aesthetixMetricIdsJson.MicroPeaks = true;
                    break;
                case MetricIds.LuminanceHaze:
                    aesthetixMetricIdsJson.LuminanceHaze = true;
                    break;
                // Any id without a case here is ignored rather than rejected.
                default:
                    break;
            }
        }

        // Disposing the BSON writer below also closes this stream. ToArray still returns the
        // written bytes after the stream is closed, so the payload is read that way.
        var ms = new MemoryStream();
        using (BsonDataWriter writer = new BsonDataWriter(ms))
        {
            JsonSerializer serializer = new JsonSerializer();
            serializer.Serialize(writer, aesthetixMetricIdsJson);
        }

        // The BSON bytes become the command payload. SendData copies them into a buffer 100 bytes
        // larger and has the native wrapper build the packet around them.
        SendData(COMMAND.SETTINGS_REQUEST, SUBTYPE.PARAMETERS, ms.ToArray());
    }
}
