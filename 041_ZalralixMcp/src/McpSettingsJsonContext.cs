using Zalralix.Services.Intents;

using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalralix.Mcp;

[JsonSourceGenerationOptions(WriteIndented = true, Converters = [
    typeof(JsonStringEnumConverter<McpLegacyLevel>), 
    typeof(JsonStringEnumConverter<IntentPermission>)])]
[JsonSerializable(typeof(McpSettings))]
sealed partial class McpSettingsJsonContext : JsonSerializerContext
{
}
