/*
 * Serializes a whole job into one indented JSON document tagged with a format name and version 1.
 * Properties are camelCase and null values are left out. Export maps the job's metadata, header,
 * metrics and rules. Step then maps each top-level step and, recursively, its children. Photo
 * turns each photo and part image into base64 text.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Zalralix.Porters;

namespace Zalralix.Services.Jobs;

/// <summary>The whole job as one JSON document — metadata, every part, readings and what
/// the rules decided — photos base64-embedded. Null values are left out.</summary>
public sealed class JsonJobExporter : PorterJobExporter
{
    /// <summary>
    /// One static options instance is reused for every export. The camelCase policy renames the
    /// properties of the header, metric, rule and reading objects.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public override string Id => "zalralix.job.json";
    public override string DisplayName => "JSON";
    public override string FileExtension => ".json";

    public override void Export(PorterJob job, PorterExportContext context)
    {
        // The @ prefix lets the C# keyword operator be used as a property name; it is written to
        // JSON as "operator".
        var document = new
        {
            format = "zalralix.job",
            version = 1,
            id = job.Id,
            name = job.Name,
            templateName = job.TemplateName,
            templateVersion = job.TemplateVersion,
            status = job.Status,
            verdict = job.Verdict,
            @operator = job.Operator,
            createdAt = job.CreatedAt,
            startedAt = job.StartedAt,
            completedAt = job.CompletedAt,
            header = job.Header,
            metrics = job.Metrics,
            rules = job.Rules,
            steps = job.Steps.Select(Step).ToList(),
        };

        context.WriteText(JsonSerializer.Serialize(document, Options), false);
    }

    /// <summary>
    /// Child steps are mapped through this same method, so the JSON keeps the step tree instead of
    /// flattening it. A missing part image stays null and is then left out.
    /// </summary>
    private static object Step(PorterJobStep step) => new
    {
        id = step.Id,
        name = step.Name,
        kind = step.Kind,
        group = step.Group,
        verdict = step.Verdict,
        complete = step.Complete,
        skipped = step.Skipped,
        answer = step.Answer,
        notes = step.Notes,
        x = step.X,
        y = step.Y,
        readings = step.Readings,
        rules = step.Rules,
        photos = step.Photos.Select(Photo).ToList(),
        partImage = step.PartImage == null ? null : Photo(step.PartImage),
        children = step.Children.Select(Step).ToList(),
    };

    /// <summary>
    /// Load runs on every export, so all photo bytes are read into memory. Base64 makes the text
    /// about a third larger than the bytes.
    /// </summary>
    private static object Photo(PorterJobPhoto photo) => new
    {
        id = photo.Id,
        mimeType = photo.MimeType,
        base64 = Convert.ToBase64String(photo.Load()),
    };
}
