using System.Text.Json;
using System.Text.Json.Serialization;
using Zalralix.Services.Intents;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.Mcp;

public sealed class McpSettings
{
    public bool Enabled { get; set; }

    public List<McpStoredKey> Keys { get; set; } = new();

    public ZalralixMcpOptions ToOptions() => new()
    {
        Enabled = Enabled,
        Port = Port
    };

    public int Port { get; set; } = 42043;

    /// <summary>Earlier versions carried global tool toggles; they are read once and
    /// written on the next save without them.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("EnableReadTools")]
    public bool? LegacyEnableReadTools { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("EnableMutatingTools")]
    public bool? LegacyEnableMutatingTools { get; set; }

    /// <summary>
    /// A key of 2.2 and before carried one of four levels. Read once: every key the level
    /// allowed beyond looking keeps it in its rights, everything it did not stays off.
    /// </summary>
    public McpSettings Migrate()
    {
        // Missing legacy toggles mean reads were on and mutating tools off, as before.
        var read = LegacyEnableReadTools ?? true;
        var mutating = LegacyEnableMutatingTools ?? false;
        foreach (var key in Keys)
        {
            if (key.LegacyLevel is not { } level)
            {
                continue;
            }

            // Write, delete and switch survive only when mutating tools were globally on and the
            // level was above Read; Full maps to WithoutAsking, other levels to Ask.
            var open = level != McpLegacyLevel.Read && mutating;
            var beginning = level == McpLegacyLevel.Full ? IntentPermission.WithoutAsking : IntentPermission.Ask;
            key.Rights = new global::Zalralix.Services.Intents.IntentCallerRights(
                Read: read,
                Write: open ? beginning : IntentPermission.Off,
                Delete: open && (key.LegacyDelete ?? false) ? beginning : IntentPermission.Off,
                SwitchDatabase: open && (key.LegacySwitchDatabase ?? false)
                    ? (key.LegacySwitchWithoutAsking ?? false) ? IntentPermission.WithoutAsking : IntentPermission.Ask
                    : IntentPermission.Off);
            RLog.Info("MCP key {Name} ({Id}) migrated from {Level} to rights: {Rights}.",
                key.Name, key.Id, level, key.Rights);
        }

        // A second pass clears legacy fields on every key, so the next save writes none of them
        // and migration never repeats.
        foreach (var key in Keys)
        {
            key.LegacyLevel = null;
            key.LegacyDelete = key.LegacySwitchDatabase = key.LegacySwitchWithoutAsking = null;
        }

        LegacyEnableReadTools = LegacyEnableMutatingTools = null;
        return this;
    }
}
