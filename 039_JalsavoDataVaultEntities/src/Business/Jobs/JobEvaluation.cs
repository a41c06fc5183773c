/*
 * Holds an evaluation outcome: overall verdict, completion flag, string-keyed per-node verdicts
 * and completion, and rule results.
 */
namespace Jalsavo.DataVault.Entities.Business.Jobs;

public sealed class JobEvaluation
{
    public JobVerdict? OverallVerdict { get; set; }
    public bool IsComplete { get; set; }
    public Dictionary<string, JobVerdict?> NodeVerdicts { get; } = new();
    public Dictionary<string, bool> NodeComplete { get; } = new();
    public List<RuleResult> RuleResults { get; } = new();
}
