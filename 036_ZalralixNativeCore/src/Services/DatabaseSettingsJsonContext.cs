using System.Text.Json.Serialization;
namespace Zalralix.NativeCore.Services { [JsonSerializable(typeof(DatabaseSettingsStore.Settings))] internal sealed partial class DatabaseSettingsJsonContext : JsonSerializerContext { } }
