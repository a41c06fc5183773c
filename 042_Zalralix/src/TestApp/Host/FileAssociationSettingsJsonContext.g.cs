using System.Text.Json.Serialization;

namespace TestApp.Host
{
    [JsonSerializable(typeof(FileAssociationSettingsStore.Settings))]
    internal sealed partial class FileAssociationSettingsJsonContext : JsonSerializerContext
    {
    }
}
