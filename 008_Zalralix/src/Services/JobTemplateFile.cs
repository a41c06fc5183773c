using System.Text.Json;
using System.Text.Json.Serialization;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Jobs;

namespace Zalralix.Services;

/// <summary>
/// The whole content of an exported Template file: a JSON manifest recognised by its
/// <c>"type"</c> discriminator.
/// </summary>
/// <remarks>
/// The JSON manifest carries the Template definition, its child Parts, the Template's own
/// <see cref="ReferenceTolerance"/> list, and its images.
/// </remarks>
public record JobTemplateFile
{
    /// <summary>
    /// Bumped only on an incompatible change — older files must stay readable.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// The file extension of an exported Template.
    /// </summary>
    public const string Extension = ".ojt";

    /// <summary>
    /// A file without schemaVersion reads as the current version, because the initializer runs
    /// before the JSON is applied.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    /// <summary>
    /// Defaults to "jobTemplate", so JSON without "type" deserializes with this value and still
    /// passes the check in Deserialize.
    /// </summary>
    public string Type { get; init; } = "jobTemplate";
    public required JobTemplate Template { get; init; }
    public List<JobTemplateFilePart> Parts { get; init; } = [];
    /// <summary>
    /// An empty list is written when there are no references, since only null values are left out.
    /// </summary>
    public List<ReferenceTolerance> References { get; init; } = [];

    /// <summary>
    /// The Template's images. Empty, not null, when the Template has no images.
    /// </summary>
    public List<JobTemplateFileImage> Images { get; init; } = [];

    /// <summary>
    /// Camel-case names and enums written as strings form the file format; changing either stops
    /// existing files from reading back.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// The manifest JSON in full.
    /// </summary>
    public string Serialize() => JsonSerializer.Serialize(this, Options);

    /// <summary>
    /// Deserializes <paramref name="json"/>, returning null when it isn't a recognised
    /// Template manifest: the <c>"type"</c> discriminator is absent or wrong, or the
    /// schema version is newer than this build understands.
    /// </summary>
    public static JobTemplateFile? Deserialize(string json)
    {
        // Malformed JSON or a missing "template" property throws a JsonException here rather than
        // returning null.
        var file = JsonSerializer.Deserialize<JobTemplateFile>(json, Options);
        // Older or equal versions are accepted; only a version newer than CurrentSchemaVersion, or
        // a wrong type, returns null.
        if (file is not { Type: "jobTemplate" } || file.SchemaVersion > CurrentSchemaVersion)
            return null;
        return file;
    }
}
