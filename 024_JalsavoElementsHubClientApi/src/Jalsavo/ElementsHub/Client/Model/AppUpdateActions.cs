using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Jalsavo.ElementsHub.Client.Model;

/// <summary>An app update action.</summary>
[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
public enum AppUpdateActions
{
    /// <summary>Enum Check for "check"</summary>
    [EnumMember(Value = "check")]
    Check = 0,

    /// <summary>Enum Download for "download"</summary>
    [EnumMember(Value = "download")]
    Download = 1,

    /// <summary>Enum ApplyAndRestart for "applyAndRestart"</summary>
    [EnumMember(Value = "applyAndRestart")]
    ApplyAndRestart = 2
}
