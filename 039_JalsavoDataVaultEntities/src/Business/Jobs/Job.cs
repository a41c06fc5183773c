using System.Diagnostics.CodeAnalysis;

namespace Jalsavo.DataVault.Entities.Business.Jobs;

public record Job
{
    public string? Identifier { get; set; }

    public required string Name { get; set; }

    public string? TemplateId { get; set; }
    public int TemplateVersion { get; set; }

    /// <summary>
    /// Deep copy of the template at the time the job was started.
    /// Frozen at creation — template changes never affect existing jobs.
    /// </summary>
    public JobTemplate? TemplateSnapshot { get; set; }

    public JobStatus Status { get; set; }

    public DateTime CreatedAt { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }

    public string? Operator { get; set; }
    public string? ResultBundleId { get; set; }

    public JobVerdict? OverallVerdict { get; set; }

    public List<JobNodeResult> Results { get; set; } = new();

    /// <summary>
    /// Deep copies of all loaded parts at the time the job was started.
    /// </summary>
    public List<Part> PartSnapshots { get; set; } = new();

    /// <summary>
    /// Header metadata values typed by the operator at job start.
    /// Key = header definition ID (HeaderField.Id), Value = string representation.
    /// </summary>
    public Dictionary<string, string> HeaderValues { get; set; } = new();

    public List<RuleResult> RuleResults { get; set; } = new();

    /// <summary>
    /// Free-form key/value storage for caller-owned structured data (e.g., matrix field metadata).
    /// The engine does not interpret any keys in this dictionary.
    /// </summary>
    public Dictionary<string, string> Metadata { get; set; } = new();

    /// <summary>
    /// Copy constructor for record inheritance; copies collection properties into new instances
    /// to prevent shared mutable state between copies.
    /// </summary>
    [SetsRequiredMembers]
    protected Job(Job original)
    {
        // Every scalar property must be listed here, or a `with` copy silently resets it to its
        // default.
        Identifier     = original.Identifier;
        Name           = original.Name;
        TemplateId     = original.TemplateId;
        TemplateVersion = original.TemplateVersion;
        // Assigned directly rather than copied, so a `with` copy shares this snapshot instance
        // with the original.
        TemplateSnapshot = original.TemplateSnapshot;
        Status         = original.Status;
        CreatedAt      = original.CreatedAt;
        StartedAt      = original.StartedAt;
        CompletedAt    = original.CompletedAt;
        Operator       = original.Operator;
        ResultBundleId = original.ResultBundleId;
        OverallVerdict = original.OverallVerdict;
        // Collections are copied into new instances, so a `with` copy keeps the same entries
        // without sharing the collection objects with the original.
        Results        = new List<JobNodeResult>(original.Results);
        PartSnapshots  = new List<Part>(original.PartSnapshots);
        HeaderValues   = new Dictionary<string, string>(original.HeaderValues);
        RuleResults    = new List<RuleResult>(original.RuleResults);
        Metadata       = new Dictionary<string, string>(original.Metadata);
    }

    /// <summary>
    /// Needed because declaring the copy constructor removes the implicit parameterless one, which
    /// object initializers and deserializers rely on.
    /// </summary>
    public Job() { }
}
