using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Jalsavo.ElementsHub.Client.Model;

/// <summary>Defines TamsHarvestMode</summary>
[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
public enum TamsHarvestMode
{
    /// <summary>Enum Off for "off"</summary>

    [EnumMember(Value = "off")]
    Off = 1,

    /// <summary>Enum ReadOnly for "readOnly"</summary>

    [EnumMember(Value = "readOnly")]
    ReadOnly = 2,

    /// <summary>Enum ReadAndDelete for "readAndDelete"</summary>

    [EnumMember(Value = "readAndDelete")]
    ReadAndDelete = 3
}
