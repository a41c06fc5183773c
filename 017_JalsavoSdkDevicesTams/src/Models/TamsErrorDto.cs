using Newtonsoft.Json;

namespace Jalsavo.Sdk.Devices.Tams.Models;

/// <summary>
/// Error or warning entry read from TAMS JSON; each property maps to the snake_case key in its
/// JsonProperty attribute.
/// </summary>
public class TamsErrorDto
{
    // MEPrint includes error metric ID and retrieves additional information for each error or warning metrics retrieved
    [JsonProperty("id")]
    public string ErrorMetricId { get; set; }

    // The code list of each error or warning metric may be extended at any time without further announcement as new
    // TAMS firmware is released.
    [JsonProperty("error_code")]
    public int ErrorCode { get; set; }

    [JsonProperty("error_message")]
    public string ErrorMessage { get; set; }
}
