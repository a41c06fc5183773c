/*
 * Holds a device's dark value, ASTM correction point rows and format version as camelCase JSON;
 * version defaults to 1.
 */
using Newtonsoft.Json;

namespace Jalsavo.Sdk.Devices.Id.Business;

public sealed class IdDeviceConfigurationDto
{
    [JsonProperty("darkValue")]
    public int DarkValue { get; set; }

    [JsonProperty("astmCorrectionPoints")]
    public double[][] AstmCorrectionPoints { get; set; }

    [JsonProperty("version")]
    public int Version { get; set; } = 1;
}
