using System.Text.Json;
using System.Text.Json.Serialization;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.NativeCore.Services;

/// <summary>
/// Per-vault metadata, stored as plain JSON next to the LiteDB file so it can be
/// read cheaply without scanning encrypted records for a marker.
/// </summary>
public sealed class VaultManifest
{
    public const string FileName = "vault.json";
    public const int CurrentFormatVersion = 1;

    public int FormatVersion { get; set; } = CurrentFormatVersion;
    public string? Name { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Present only for a password-protected vault (see <c>VaultCrypto</c>); null
    /// means this vault's blob key is stored unencrypted — the default.
    /// </summary>
    public string? EncryptionSalt { get; set; }

    /// <summary>
    /// This is derived from the salt, so it is not stored in the JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsEncrypted => EncryptionSalt is not null;

    /// <summary>
    /// Returns null both when the file is missing and when it cannot be read or parsed, so callers
    /// cannot tell the two apart.
    /// </summary>
    public static VaultManifest? Load(string vaultPath)
    {
        string path = Path.Combine(vaultPath, FileName);
        try
        {
            if (File.Exists(path))
            {
                // Uses the source-generated context, so only members known to that context are
                // read.
                return JsonSerializer.Deserialize(File.ReadAllText(path), VaultManifestJsonContext.Default.VaultManifest);
            }
        }
        catch (Exception exception)
        {
            RLog.Warning(exception, "Could not read vault manifest from {Path}", path);
        }

        return null;
    }

    /// <summary>
    /// Failures are logged and swallowed, so a caller cannot tell whether the manifest reached
    /// disk.
    /// </summary>
    public void Save(string vaultPath)
    {
        string path = Path.Combine(vaultPath, FileName);
        try
        {
            // Creates the vault directory first, so saving into a vault that does not exist yet
            // still works.
            Directory.CreateDirectory(vaultPath);
            File.WriteAllText(path, JsonSerializer.Serialize(this, VaultManifestJsonContext.Default.VaultManifest));
        }
        catch (Exception exception)
        {
            RLog.Warning(exception, "Could not persist vault manifest to {Path}", path);
        }
    }

    /// <summary>
    /// Returns the vault's existing manifest, or — if none exists — creates a
    /// minimal one with the given default name and the current time, persists it,
    /// and returns that.
    /// </summary>
    public static VaultManifest Ensure(string vaultPath, string defaultName)
    {
        // An unreadable manifest is not overwritten here; a fresh one is returned without being
        // saved, so any stored salt stays on disk.
        VaultManifest? existing = Load(vaultPath);
        if (existing is not null)
        {
            return existing;
        }

        var manifest = new VaultManifest
        {
            Name = defaultName,
            CreatedAt = DateTime.UtcNow,
        };
        if (!File.Exists(Path.Combine(vaultPath, FileName)))
        {
            manifest.Save(vaultPath);
        }
        return manifest;
    }
}

[JsonSerializable(typeof(VaultManifest))]
internal sealed partial class VaultManifestJsonContext : JsonSerializerContext;
