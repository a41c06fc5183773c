/*
 * Binds four snake_case JSON keys to calibration values through Newtonsoft.Json attributes; a key
 * missing from the JSON leaves its field at 0.
 */
using Newtonsoft.Json;

namespace Jalsavo.Sdk.Devices.Aesthetix.Business;

public class CalibrationJsonData
{
    [JsonProperty("gloss_cal_target")]
    public double GlossCalibrationTarget;
    [JsonProperty("visual_contrast_cal_target")]
    public double VisualContrastCalibrationTarget;
    [JsonProperty("radiance_factor")]
    public double RadianceFactor;
    [JsonProperty("height_cal_target")]
    public double HeightCalibrationTarget;
}
