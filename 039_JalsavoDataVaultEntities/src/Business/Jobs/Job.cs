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
    /// Copy constructor for record inheritance; initializes collection properties to new empty instances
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
        // A `with` expression therefore yields a job with empty results, parts, header values,
        // rule results and metadata; callers must copy these entries themselves if they need them.
        Results        = new List<JobNodeResult>();
        PartSnapshots  = new List<Part>();
        HeaderValues   = new Dictionary<string, string>();
        RuleResults    = new List<RuleResult>();
        Metadata       = new Dictionary<string, string>();
    }

    /// <summary>
    /// Needed because declaring the copy constructor removes the implicit parameterless one, which
    /// object initializers and deserializers rely on.
    /// </summary>
    public Job() { }
}
