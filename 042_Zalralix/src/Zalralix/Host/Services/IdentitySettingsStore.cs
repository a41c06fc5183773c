using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zalralix.NativeCore;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.Host.Services;

/// <summary>
/// Where the sign-in logs in. Override it with <c>identity-settings.json</c> in the application
/// config folder (<c>{ "Authority": …, "Realm": …, "ClientId": … }</c>); an unreadable or missing
/// file falls back to the defaults.
/// </summary>
public static class IdentitySettingsStore
{
    public const string DefaultAuthority = "https://auth.identity-service.example";
    public const string DefaultRealm = "users";
    public const string DefaultClientId = "zalralix";

    private static readonly string FilePath = Path.Combine(Constants.ApplicationConfigPath, "identity-settings.json");

    public sealed class Settings
    {
        /// <summary>The identity provider base URL. Blank or missing uses <see cref="DefaultAuthority"/>.</summary>
        public string? Authority { get; set; }

        /// <summary>The realm to log in to. Blank or missing uses <see cref="DefaultRealm"/>.</summary>
        public string? Realm { get; set; }

        /// <summary>The OIDC client id. Blank or missing uses <see cref="DefaultClientId"/>.</summary>
        public string? ClientId { get; set; }

        /// <summary>
        /// Not written to the file, so saving a Settings object stores only the raw values and
        /// never bakes the defaults in.
        /// </summary>
        [JsonIgnore]
        public string EffectiveAuthority => string.IsNullOrWhiteSpace(Authority) ? DefaultAuthority : Authority;
        [JsonIgnore]
        public string EffectiveRealm => string.IsNullOrWhiteSpace(Realm) ? DefaultRealm : Realm;
        [JsonIgnore]
        public string EffectiveClientId => string.IsNullOrWhiteSpace(ClientId) ? DefaultClientId : ClientId;
    }

    /// <summary>The configured settings, or an empty set (which resolves to the defaults).</summary>
    public static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var json = File.ReadAllText(FilePath);
                // A file holding the JSON literal null deserializes to null and drops through to
                // the empty Settings below.
                var parsed = JsonSerializer.Deserialize<Settings>(json, IdentitySettingsJsonContext.Default.Settings);
                if (parsed is not null)
                    return parsed;
            }
        }
        catch (Exception ex)
        {
            // Malformed JSON or a read failure is only logged; sign-in still proceeds with the
            // built-in defaults.
            RLog.Warning(ex, "Could not read identity settings from {Path}", FilePath);
        }
        // Every property of this object is null, so each Effective value resolves to its default.
        return new Settings();
    }
}

[JsonSerializable(typeof(IdentitySettingsStore.Settings))]
internal sealed partial class IdentitySettingsJsonContext : JsonSerializerContext;
