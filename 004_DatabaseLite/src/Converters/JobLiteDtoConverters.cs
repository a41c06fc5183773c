/*
 * Copies job, job template and part records field by field between the business entities and their
 * LiteDB DTOs, as extension methods. The ToLiteDto direction assigns every property as it stands.
 * The ToEntity direction puts an empty collection in place of null on each property it guards with
 * ?? [], so callers can enumerate those without a null check. Job is the only type that nests
 * another: its part snapshots are converted one by one through the Part overloads in both
 * directions.
 */
using Database.Lite.Entities;
using Jalsavo.DataVault.Entities.Business.Jobs;

namespace Database.Lite.Converters;

/// <summary>
/// Conversion between the plain-data job DTOs (Jalsavo.DataVault) and their
/// LiteDB counterparts in this assembly.
/// </summary>
public static class JobLiteDtoConverters
{
    #region Part

    public static PartLiteDto ToLiteDto(this Part part) => new()
    {
        Identifier = part.Identifier,
        Name = part.Name,
        LastModified = part.LastModified,
        ImageFileId = part.ImageFileId,
        Points = part.Points,
        Metadata = part.Metadata
    };

    /// <summary>
    /// A DTO read from a document that lacks points or metadata comes back with empty collections
    /// for both.
    /// </summary>
    public static Part ToEntity(this PartLiteDto liteDto) => new()
    {
        Identifier = liteDto.Identifier,
        Name = liteDto.Name,
        LastModified = liteDto.LastModified,
        ImageFileId = liteDto.ImageFileId,
        Points = liteDto.Points ?? [],
        Metadata = liteDto.Metadata ?? []
    };

    #endregion

    #region JobTemplate

    public static JobTemplateLiteDto ToLiteDto(this JobTemplate template) => new()
    {
        Identifier = template.Identifier,
        Name = template.Name,
        Version = template.Version,
        LastModified = template.LastModified,
        Description = template.Description,
        DeviceSchemaId = template.DeviceSchemaId,
        DeviceClass = template.DeviceClass,
        DefaultReferenceId = template.DefaultReferenceId,
        HeaderFields = template.HeaderFields,
        Rules = template.Rules,
        Nodes = template.Nodes,
        Metadata = template.Metadata
    };

    /// <summary>
    /// Version, DeviceClass and the other scalar fields are copied as they are. Only the four
    /// collections get the empty fallback.
    /// </summary>
    public static JobTemplate ToEntity(this JobTemplateLiteDto liteDto) => new()
    {
        Identifier = liteDto.Identifier,
        Name = liteDto.Name,
        Version = liteDto.Version,
        LastModified = liteDto.LastModified,
        Description = liteDto.Description,
        DeviceSchemaId = liteDto.DeviceSchemaId,
        DeviceClass = liteDto.DeviceClass,
        DefaultReferenceId = liteDto.DefaultReferenceId,
        HeaderFields = liteDto.HeaderFields ?? [],
        Rules = liteDto.Rules ?? [],
        Nodes = liteDto.Nodes ?? [],
        Metadata = liteDto.Metadata ?? []
    };

    #endregion

    #region Job

    /// <summary>
    /// Expects PartSnapshots to be non-null, since Select is called on it directly. Each part
    /// becomes a new PartLiteDto in a new list.
    /// </summary>
    public static JobLiteDto ToLiteDto(this Job job) => new()
    {
        Identifier = job.Identifier,
        Name = job.Name,
        TemplateId = job.TemplateId,
        TemplateVersion = job.TemplateVersion,
        TemplateSnapshot = job.TemplateSnapshot,
        Status = job.Status,
        CreatedAt = job.CreatedAt,
        StartedAt = job.StartedAt,
        CompletedAt = job.CompletedAt,
        Operator = job.Operator,
        ResultBundleId = job.ResultBundleId,
        OverallVerdict = job.OverallVerdict,
        Results = job.Results,
        PartSnapshots = job.PartSnapshots.Select(part => part.ToLiteDto()).ToList(),
        HeaderValues = job.HeaderValues,
        RuleResults = job.RuleResults,
        Metadata = job.Metadata
    };

    /// <summary>
    /// Tolerates a missing part list: the ?. chain yields null, and ?? [] turns that into an empty
    /// list. TemplateSnapshot is copied without any fallback.
    /// </summary>
    public static Job ToEntity(this JobLiteDto liteDto) => new()
    {
        Identifier = liteDto.Identifier,
        Name = liteDto.Name,
        TemplateId = liteDto.TemplateId,
        TemplateVersion = liteDto.TemplateVersion,
        TemplateSnapshot = liteDto.TemplateSnapshot,
        Status = liteDto.Status,
        CreatedAt = liteDto.CreatedAt,
        StartedAt = liteDto.StartedAt,
        CompletedAt = liteDto.CompletedAt,
        Operator = liteDto.Operator,
        ResultBundleId = liteDto.ResultBundleId,
        OverallVerdict = liteDto.OverallVerdict,
        Results = liteDto.Results ?? [],
        PartSnapshots = liteDto.PartSnapshots?.Select(part => part.ToEntity()).ToList() ?? [],
        HeaderValues = liteDto.HeaderValues ?? [],
        RuleResults = liteDto.RuleResults ?? [],
        Metadata = liteDto.Metadata ?? []
    };

    #endregion
}
