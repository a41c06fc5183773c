/*
 * Turns a stored job into an export graph. It evaluates the job, loads the compact measurements
 * referenced by its results from the result bundle, and builds a lookup of rule definitions. It
 * then walks the template's node tree recursively into steps that carry readings, rule results,
 * photos and part images. The readings, the ordered metric id list and the rule lookup are all
 * filled before any step is built. The recursive step builder shares a part cache across the whole
 * tree. The static helpers flatten a template's rules and nodes in depth-first order.
 */
namespace Zalralix.Services.Jobs;

/// <summary>
/// Builds the portable <see cref="PorterJob"/> graph from a job and the data it
/// references. Everything is resolved up front — readings, rule results, photos,
/// part imagery and display text — because an exported job is judged and printed far
/// from the instrument it was measured with.
/// </summary>
public sealed class JobExportBuilder(IJobService jobs, IMeasurementService measurements,
    IPartService parts, IStringLocalizer<Global> localizer) {

    /// <summary>
    /// Built once per builder from the localizer and used for every node and rule display name.
    /// </summary>
    private readonly JobText _text = new(localizer);

    public async Task<PorterJob> Build(Job job, CancellationToken cancellationToken = default) {
        JobEvaluation evaluation = await jobs.Evaluate(job);
        // Without a template snapshot, a template carrying only the job's name stands in, so the
        // template name always has a value.
        JobTemplate template = job.TemplateSnapshot ?? new JobTemplate { Name = job.Name };

        MeasurementBundle? bundle = job.ResultBundleId is not null
            ? await measurements.GetMeasurementBundle(job.ResultBundleId)
            : null;

        // When several metrics share an id, the first one wins. With no bundle the map is empty,
        // and every later lookup falls back to raw metric ids.
        Dictionary<string, Metric> metricsById = bundle?.Metrics.GroupBy(metric => metric.MetricId)
            .ToDictionary(group => group.Key, group => group.First()) ?? new Dictionary<string, Metric>();

        Dictionary<string, PorterJobReading> readings = new();
        List<string> metricIds = new();

        // Distinct loads a measurement only once, even when several node results reference the
        // same id.
        foreach (string id in job.Results.SelectMany(result => result.MeasurementIds).Distinct()) {
            cancellationToken.ThrowIfCancellationRequested();

            // The check sits inside the loop, so a job without a result bundle skips every id and
            // leaves readings empty.
            if (job.ResultBundleId is null) { continue; }

            CompactMeasurement? compact = await measurements.GetCompactMeasurement(job.ResultBundleId, id);
            if (compact is null) { continue; }

            Dictionary<string, double> values = new();
            Dictionary<string, string> texts = new();

            foreach (CompactData data in compact.Data.Where(data => JobReadings.IsValueField(data.MetricId))) {

                // A value that Number converts goes into Values. Otherwise a non-blank string goes
                // into Texts. Anything else is skipped before it can be recorded as a metric.
                if (JobReadings.Number(data.Value) is { } number) {
                    values[data.MetricId] = number;
                } else if (data.Value is string text && !string.IsNullOrWhiteSpace(text)) {
                    texts[data.MetricId] = text;
                } else {
                    continue;
                }

                // Keeps first-seen order across all readings; this list later fixes the order of
                // the exported metrics.
                if (!metricIds.Contains(data.MetricId)) { metricIds.Add(data.MetricId); }
            }

            readings[id] = new PorterJobReading {
                MeasurementId = id,
                Name = compact.Name,
                Timestamp = await measurements.GetMeasurementTimestamp(id),
                Values = values,
                Texts = texts,
            };
        }

        // ToDictionary throws if two rules anywhere in the template share a RuleId.
        Dictionary<string, AcceptanceRule> ruleNames = AllRules(template)
            .ToDictionary(pair => pair.Rule.RuleId, pair => pair.Rule);

        // Only the first result per node is kept when a node has several.
        Dictionary<string, JobNodeResult> results = job.Results
            .GroupBy(result => result.NodeId)
            .ToDictionary(group => group.Key, group => group.First());

        // Caches parts by id across the whole recursion; a null from a failed lookup is cached
        // too, so it is not retried.
        Dictionary<string, Part?> partsById = new();

        async Task<PorterJobStep> Build(JobNode node, JobNode? group, Part? part, int index) {
            results.TryGetValue(node.NodeId, out JobNodeResult? result);

            Part? nodePart = null;

            // Only group nodes with a part id resolve a part. A cache hit sets nodePart through
            // TryGetValue. Otherwise the job's part snapshots are preferred over the part service.
            if (node.Kind == JobNodeKind.Group && node.PartId is not null
                && !partsById.TryGetValue(node.PartId, out nodePart)) {

                nodePart = job.PartSnapshots.FirstOrDefault(candidate => candidate.Identifier == node.PartId)
                    ?? await parts.GetPart(node.PartId);

                partsById[node.PartId] = nodePart;
            }

            List<PorterJobStep> children = new();

            foreach ((JobNode child, int childIndex) in node.Children.Select((child, childIndex) => (child, childIndex))) {
                // Children inherit this group's part if it resolved, else the part passed down to
                // this node, so each node sees its nearest resolved ancestor part.
                children.Add(await Build(child, node, nodePart ?? part, childIndex));
            }

            // The point is looked up in the inherited part, not in nodePart. It is null when the
            // node has no point id, no part reached it, or the id is absent.
            PartPoint? at = node.PartPointId is not null
                ? part?.Points.FirstOrDefault(candidate => candidate.PointId == node.PartPointId)
                : null;

            // Readings drops ids whose measurement was never loaded. Rules keeps only the
            // evaluation results tied to this node.
            return new PorterJobStep {
                Id = node.NodeId,
                Name = _text.NodeName(node, at, index),
                Kind = node.Kind.ToString(),
                Group = group is null ? null : _text.NodeName(group),
                Verdict = evaluation.NodeVerdicts.GetValueOrDefault(node.NodeId)?.ToString(),
                Complete = evaluation.NodeComplete.GetValueOrDefault(node.NodeId),
                Skipped = result?.Skipped ?? false,
                Answer = result?.Value,
                Notes = result?.Notes,
                X = at?.X,
                Y = at?.Y,
                Readings = (result?.MeasurementIds ?? [])
                    .Where(readings.ContainsKey).Select(id => readings[id]).ToList(),
                Rules = evaluation.RuleResults
                    .Where(rule => rule.NodeId == node.NodeId)
                    .Select(ExportRule).ToList(),
                Photos = await Photos(result?.PhotoFileIds ?? []),
                PartImage = nodePart?.ImageFileId is { } imageId ? await Photo(imageId) : null,
                Children = children,
            };
        }

        // If the rule definition is missing, the metric id falls back from result to rule to an
        // empty string, and the statistic defaults to Each.
        PorterJobRule ExportRule(RuleResult result) {
            ruleNames.TryGetValue(result.RuleId, out AcceptanceRule? rule);

            return new PorterJobRule {
                Id = result.RuleId,
                Name = _text.RuleName(rule, metricsById),
                MetricId = result.MetricId ?? rule?.MetricId ?? "",
                Statistic = (rule?.Statistic ?? RuleStatistic.Each).ToString(),
                Value = result.Value,
                Count = result.Count,
                Lower = result.Lower,
                Upper = result.Upper,
                WarningLower = result.WarningLower,
                WarningUpper = result.WarningUpper,
                Verdict = result.Verdict?.ToString(),
            };
        }

        List<PorterJobStep> steps = new();

        // Top-level nodes start with no group and no part; index is the node's position among its
        // siblings.
        foreach ((JobNode node, int index) in template.Nodes.Select((node, index) => (node, index))) {
            steps.Add(await Build(node, null, null, index));
        }

        // Header labels fall back to the field id when blank. Metrics unknown to the bundle use
        // their id as name and no unit. Job-level rules are the results whose NodeId is null.
        return new PorterJob {
            Id = job.Identifier ?? "",
            Name = job.Name,
            TemplateName = template.Name,
            TemplateVersion = job.TemplateVersion,
            Status = job.Status.ToString(),
            Verdict = evaluation.OverallVerdict?.ToString(),
            Operator = job.Operator,
            CreatedAt = new DateTimeOffset(job.CreatedAt),
            StartedAt = job.StartedAt is { } started ? new DateTimeOffset(started) : null,
            CompletedAt = job.CompletedAt is { } completed ? new DateTimeOffset(completed) : null,
            Header = template.HeaderFields.Select(field => new PorterJobField(
                field.FieldId,
                string.IsNullOrWhiteSpace(field.Label) ? field.FieldId : field.Label,
                job.HeaderValues.GetValueOrDefault(field.FieldId))).ToList(),
            Metrics = metricIds.Select(id => metricsById.TryGetValue(id, out Metric? metric)
                ? new PorterJobMetric(id, MetricDisplayNames.DisplayName(metric), metric.Unit)
                : new PorterJobMetric(id, id, null)).ToList(),
            Steps = steps,
            Rules = evaluation.RuleResults.Where(rule => rule.NodeId is null)
                .Select(ExportRule).ToList(),
        };
    }

    /// <summary>
    /// The file is read eagerly. The content type is sniffed from its bytes, and the accessor
    /// returns that same array on every call.
    /// </summary>
    private async Task<PorterJobPhoto> Photo(string fileId) {
        byte[] bytes = await measurements.LoadFile(fileId);
        return new PorterJobPhoto(fileId, ImageMime.Sniff(bytes), () => bytes);
    }

    private async Task<List<PorterJobPhoto>> Photos(IEnumerable<string> fileIds) {
        List<PorterJobPhoto> photos = [];
        foreach (string fileId in fileIds) { photos.Add(await Photo(fileId)); }
        return photos;
    }

    /// <summary>
    /// Yields template-level rules first, paired with a null node, then each node's rules in
    /// pre-order.
    /// </summary>
    public static IEnumerable<(AcceptanceRule Rule, JobNode? Node)> AllRules(JobTemplate template) {
        foreach (AcceptanceRule rule in template.Rules) { yield return (rule, null); }

        foreach (JobNode node in Walk(template.Nodes)) {
            foreach (AcceptanceRule rule in node.Rules) { yield return (rule, node); }
        }
    }

    /// <summary>
    /// Recursive pre-order: each node comes before its descendants, and siblings keep their order.
    /// </summary>
    public static IEnumerable<JobNode> Walk(IEnumerable<JobNode> nodes) {
        foreach (JobNode node in nodes) {
            yield return node;
            foreach (JobNode child in Walk(node.Children)) { yield return child; }
        }
    }
}
