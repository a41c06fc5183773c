/*
 * Binds the JSON arrays Set and Meas to assigned and measured gloss values.
 */
using Newtonsoft.Json;

namespace Jalsavo.Sdk.Devices.Aesthetix.Business;

public class LinearizationCurveJsonData
{
    [JsonProperty("Set")]
    public double[] GlossAssignedValues;
    [JsonProperty("Meas")]
    public double[] GlossMeasuredValues;
}
