using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalsavo.DataVault.Entities.Business.Jobs;
using Zalralix.Services.Jobs;

namespace Zalralix.Services.Intents.Jobs;

/// <summary>
/// Identifier-or-name lookup and the name resolution the page's treeview uses (one source):
/// point steps are named by the part's configured points.
/// </summary>
internal static class JobLookup
{
    /// <summary>
    /// A template by id or name — identifier first: names repeat where identifiers never do.
    /// </summary>
    public static async Task<JobTemplate?> Template(IJobService jobs, string idOrName)
    {
        var templates = (await jobs.GetTemplates()).ToList();
        // An identifier match is exact and case-sensitive; only the name fallback ignores case,
        // and among equal names the first template returned wins.
        return templates.FirstOrDefault(template => template.Identifier == idOrName)
            ?? templates.FirstOrDefault(template => string.Equals(template.Name, idOrName, System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A step of the job's template snapshot by node id, stored name, or — for a point step —
    /// the name of its point.
    /// </summary>
    public static JobNode? Step(Job job, string idOrName)
    {
        // A job without a template snapshot has no steps, so every lookup returns null.
        var steps = JobExportBuilder.Walk(job.TemplateSnapshot?.Nodes
            ?? new List<JobNode>()).ToList();
        var names = PointNames(steps, job.PartSnapshots);
        // Order of precedence is node id, then stored name, then resolved point name; a stored
        // name equal to another step's point name wins.
        return steps.FirstOrDefault(node => node.NodeId == idOrName)
            ?? steps.FirstOrDefault(node => string.Equals(node.Name, idOrName, System.StringComparison.OrdinalIgnoreCase))
            ?? steps.FirstOrDefault(node => string.Equals(names.GetValueOrDefault(node.NodeId), idOrName, System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Node id to point name for every point-linked step (the treeview's own naming).
    /// </summary>
    public static Dictionary<string, string> PointNames(IEnumerable<JobNode> nodes, IEnumerable<Part> parts)
    {
        // Parts sharing an identifier collapse to the first one; parts with no identifier cannot
        // be linked.
        var partsByIdentifier = parts.Where(part => part.Identifier is not null)
            .GroupBy(part => part.Identifier!).ToDictionary(group => group.Key, group => group.First());
        Dictionary<string, string> names = [];
        foreach (var point in nodes
            .Where(node => node.Kind == JobNodeKind.Group && node.PartId is not null))
        {
            // A point step whose part is not in the list contributes no names, so its children
            // fall back to their stored names.
            if (!partsByIdentifier.TryGetValue(point.PartId!, out var part))
            {
                continue;
            }
            // Names are keyed by the child position's node id, not the point step's own id.
            foreach (var position in point.Children.Where(child => child.PartPointId is not null))
            {
                var resolved = part.Points.FirstOrDefault(part => part.PointId == position.PartPointId);
                // Empty or null point names are skipped, so a position never maps to an empty
                // string.
                if (resolved?.Name is { Length: > 0 } name)
                {
                    names[position.NodeId] = resolved.Name;
                }
            }
        }
        return names;
    }

    /// <summary>
    /// The template's steps as the model plans from: id, the name the page shows, the kind.
    /// The point's name resolves through <paramref name="parts"/> when the step has no name
    /// of its own, so an empty point step is never named by its internal id.
    /// </summary>
    public static object Steps(JobTemplate template, IEnumerable<Part> parts)
    {
        // Unlike Step, a template without nodes is not guarded here.
        var steps = JobExportBuilder.Walk(template.Nodes).ToList();
        var names = PointNames(steps, parts);
        return steps.Select(node => new
        {
            id = node.NodeId,
            name = string.IsNullOrWhiteSpace(node.Name) ? names.GetValueOrDefault(node.NodeId) : node.Name,
            kind = node.Kind.ToString(),
        }).ToList();
    }

    /// <summary>
    /// A requirement whose truth is whether the open database has the job.
    /// </summary>
    public static async ValueTask<IReadOnlyList<Prerequisite>> JobExists(IJobService jobs, string jobId)
        => await jobs.GetJob(jobId) is not null
            ? [Prerequisite.Met("job")]
            : [Prerequisite.Unmet("job",
                $"There is no job '{jobId}' in the open database (list_jobs).")];

    /// <summary>
    /// A job's identity and state, never the result body; with an <paramref name="evaluation"/>
    /// it also reports progress as completed steps over all steps.
    /// </summary>
    public static object Summary(Job job, JobEvaluation? evaluation = null)
        => new
        {
            id = job.Identifier,
            name = job.Name,
            template = job.TemplateSnapshot?.Name,
            status = job.Status.ToString(),
            verdict = job.OverallVerdict?.ToString(),
            progress = evaluation is null
                ? null
                : $"{JobExportBuilder.Walk(job.TemplateSnapshot?.Nodes ?? new List<JobNode>()).Where(step => step.Kind != JobNodeKind.Group).Count(step => evaluation.NodeComplete.GetValueOrDefault(step.NodeId))}/{JobExportBuilder.Walk(job.TemplateSnapshot?.Nodes ?? new List<JobNode>()).Count(step => step.Kind != JobNodeKind.Group)}",
            createdAt = job.CreatedAt,
            completedAt = job.CompletedAt,
            bundle = job.ResultBundleId,
        };
}
