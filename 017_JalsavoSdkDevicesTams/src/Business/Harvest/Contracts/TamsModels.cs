/*
 * Records that map the snake_case JSON of a device's network interfaces, harvest manifest, file
 * proofs and error replies onto C# properties through System.Text.Json attributes. A manifest
 * holds measurements, and each measurement holds files with a size and CRC32 text. A file proof
 * names one file by measurement id, name and CRC32. Non-nullable strings and lists start as empty
 * values, so a field absent from the JSON leaves "" or an empty array rather than null.
 */
using System.Text.Json.Serialization;

namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest.Contracts;

public sealed record TamsNetworkInterface
{
    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonPropertyName("ip")]
    public string? Ip { get; init; }

    [JsonPropertyName("type")]
    public string? Type { get; init; }

    [JsonPropertyName("frequency_mhz")]
    public int? FrequencyMhz { get; init; }

    [JsonPropertyName("signal_dbm")]
    public int? SignalDbm { get; init; }

    /// <summary>
    /// Computed from Type and kept out of JSON by JsonIgnore. The comparison ignores case, so
    /// "Wired" and "WIRED" both give true, while a null or other Type gives false.
    /// </summary>
    [JsonIgnore]
    public bool IsWired => string.Equals(Type, "wired", StringComparison.OrdinalIgnoreCase);
}

public sealed record TamsManifest
{
    [JsonPropertyName("serial")]
    public string Serial { get; init; } = "";

    [JsonPropertyName("harvest_mode")]
    public TamsHarvestMode HarvestMode { get; init; }

    [JsonPropertyName("hashing_running")]
    public bool HashingRunning { get; init; }

    [JsonPropertyName("measurements")]
    public IReadOnlyList<TamsManifestMeasurement> Measurements { get; init; }
        = Array.Empty<TamsManifestMeasurement>();
}

public sealed record TamsManifestMeasurement
{
    [JsonPropertyName("meas_id")]
    public string MeasId { get; init; } = "";

    [JsonPropertyName("batch")]
    public int Batch { get; init; }

    [JsonPropertyName("count")]
    public int Count { get; init; }

    [JsonPropertyName("abs")]
    public int Abs { get; init; }

    [JsonPropertyName("algo")]
    public string? Algo { get; init; }

    [JsonPropertyName("surface")]
    public string? Surface { get; init; }

    [JsonPropertyName("timestamp")]
    public string? Timestamp { get; init; }

    [JsonPropertyName("batch_name")]
    public string? BatchName { get; init; }

    [JsonPropertyName("project")]
    public string? Project { get; init; }

    [JsonPropertyName("hash_pending")]
    public bool HashPending { get; init; }

    [JsonPropertyName("files")]
    public IReadOnlyList<TamsManifestFile> Files { get; init; }
        = Array.Empty<TamsManifestFile>();
}

public sealed record TamsManifestFile
{
    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("size")]
    public long Size { get; init; }

    [JsonPropertyName("crc32")]
    public string Crc32 { get; init; } = "";
}

/// <summary>
/// Every member is required, so code that builds a proof with an object initializer must set all
/// three or it will not compile.
/// </summary>
public sealed record TamsFileProof
{
    [JsonPropertyName("meas_id")]
    public required string MeasId { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("crc32")]
    public required string Crc32 { get; init; }
}

/// <summary>
/// All members are nullable, so an error reply carrying only some of these fields still
/// deserializes. Missing stays null when the reply has no list.
/// </summary>
public sealed record TamsErrorBody
{
    [JsonPropertyName("error")]
    public string? Error { get; init; }

    [JsonPropertyName("status")]
    public int? Status { get; init; }

    [JsonPropertyName("missing")]
    public IReadOnlyList<string>? Missing { get; init; }
}
