using System.Text.Json.Serialization;

namespace Zalralix.Host.Services;

[JsonSerializable(typeof(IdentitySettingsStore.Settings))]
internal sealed partial class IdentitySettingsJsonContext : JsonSerializerContext;
