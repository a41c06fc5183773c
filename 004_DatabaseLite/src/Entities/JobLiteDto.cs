/*
 * Stores one run of a job: the template it came from by id and version, a full snapshot of that
 * template, its status and timestamps, per-node results, part snapshots, header values, rule
 * outcomes and an optional overall verdict.
 */
using LiteDB;
using Jalsavo.DataVault.Entities.Business.Jobs;

namespace Database.Lite.Entities
{
    public class JobLiteDto
    {
        [BsonField("name")] public string Name { get; set; } = "";
        [BsonId] public ObjectId ObjectId { get => Identifier != null ? new ObjectId(Identifier) : ObjectId.Empty; set => Identifier = value == ObjectId.Empty ? null : value.ToString(); }
        [BsonField("id")] public string? Identifier { get; set; }
        [BsonField("template_id")] public string? TemplateId { get; set; }
        [BsonField("template_version")] public int TemplateVersion { get; set; }
        /// <summary>
        /// TemplateSnapshot has no real default; null! only silences the nullable warning, so it
        /// must be assigned before it is read.
        /// </summary>
        [BsonField("template_snapshot")] public JobTemplate TemplateSnapshot { get; set; } = null!;
        [BsonField("status")] public JobStatus Status { get; set; }
        [BsonField("created_at")] public DateTime CreatedAt { get; set; }
        /// <summary>
        /// StartedAt, CompletedAt and OverallVerdict are nullable, so an unset value is stored as
        /// null rather than a default date or verdict.
        /// </summary>
        [BsonField("started_at")] public DateTime? StartedAt { get; set; }
        [BsonField("completed_at")] public DateTime? CompletedAt { get; set; }
        [BsonField("operator")] public string? Operator { get; set; }
        [BsonField("results")] public List<JobNodeResult> Results { get; set; } = [];
        [BsonField("part_snapshots")] public List<PartLiteDto> PartSnapshots { get; set; } = [];
        [BsonField("header_values")] public Dictionary<string, string> HeaderValues { get; set; } = [];
        [BsonField("rule_results")] public List<RuleResult> RuleResults { get; set; } = [];
        [BsonField("overall_verdict")] public JobVerdict? OverallVerdict { get; set; }
        [BsonField("result_bundle_id")] public string? ResultBundleId { get; set; }
        [BsonField("metadata")] public Dictionary<string, string> Metadata { get; set; } = [];
    }
}
