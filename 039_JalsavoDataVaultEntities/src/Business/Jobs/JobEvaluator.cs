using System.Globalization;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Jalsavo.DataVault.Entities.Business.Jobs;

/// <summary>Evaluates a job's measured values against its template's tolerances.</summary>
/// <remarks>
///   <para>
///     The evaluation is pure: it reads the template, the job's results and a lookup for the
///     readings, and returns the verdict together with its per rule detail. Resolving a
///     reference and loading the readings is the caller's business, which keeps this
///     testable without a session.
///   </para>
/// </remarks>
public static class JobEvaluator
{
    /// <summary>The metric a rule checks, when no other metric qualifies it.</summary>
    /// <remarks>
    ///   A confirmation carries no measured value, so the check of what was entered has no
    ///   metric to name. Its value is recorded as the job reading for its node under this
    ///   reserved id, and a rule on such a node reads it from there, which keeps
    ///   confirmations and readings on one acceptance model.
    /// </remarks>
    public const string CheckValueMetricId = "$value";

    /// <summary>Evaluates the whole job.</summary>
    /// <param name="job">The job, with its results and the readings they reference.</param>
    /// <param name="readings">The job's readings, keyed by their id.</param>
    /// <param name="references">
    ///   Resolves a tolerance model by its id, for rules that take their limits from a
    ///   reference rather than stating them. May return null, in which case rules without
    ///   their own limits are simply not evaluated.
    /// </param>
    /// <returns>The evaluation.</returns>
    public static JobEvaluation Evaluate(Job job,
                                         IReadOnlyDictionary<string, JobReading> readings,
                                         Func<string, ReferenceTolerance?> references)
    {
        // With no template snapshot there is nothing to grade, so the evaluation comes back with
        // no verdict and IsComplete left at whatever JobEvaluation starts with.
        var evaluation = new JobEvaluation();
        var template = job.TemplateSnapshot;
        if (template is null)
        {
            return evaluation;
        }

        // Only the first result per node id is kept, so a duplicate result for a node is ignored
        // rather than failing the dictionary build.
        var resultsByNode = job.Results.GroupBy(result => result.NodeId)
                                       .ToDictionary(group => group.Key, group => group.First());

        var context = new Context(template, resultsByNode, readings, references, evaluation, job.HeaderValues);

        // Null means nothing has been graded yet; Worse folds each node and rule verdict into it,
        // so a job with no limits anywhere ends with no verdict.
        var overall = (JobVerdict?)null;
        var complete = true;

        // Only top level nodes are walked here; EvaluateNode recurses into decision children
        // itself.
        foreach (var node in template.Nodes)
        {
            var (verdict, nodeComplete) = context.EvaluateNode(node, parent: null);
            overall = VerdictClassifier.Worse(overall, verdict);
            complete &= nodeComplete;
        }

        // Job level rules read the job's readings across the whole job.
        var jobReadings = context.ReadingsOf(template.Nodes).ToList();
        foreach (var rule in template.Rules)
        {
            var result = EvaluateRule(rule, nodeId: null, readings: jobReadings, references, job.HeaderValues);
            evaluation.RuleResults.Add(result);
            overall = VerdictClassifier.Worse(overall, result.Verdict);
        }

        evaluation.OverallVerdict = overall;
        evaluation.IsComplete = complete;
        return evaluation;
    }

    /// <summary>Writes an evaluation back onto the job's results and rule results.</summary>
    /// <param name="job">The job to update.</param>
    /// <param name="evaluation">The evaluation to apply.</param>
    public static void Apply(Job job, JobEvaluation evaluation)
    {
        foreach (var result in job.Results)
        {
            // A node missing from the evaluation gets a null verdict, which clears any verdict it
            // carried before.
            result.Verdict = evaluation.NodeVerdicts.GetValueOrDefault(result.NodeId);
        }

        job.RuleResults = evaluation.RuleResults;
        job.OverallVerdict = evaluation.OverallVerdict;
    }

    /// <summary>Creates a result for every node of the template.</summary>
    /// <param name="nodes">The template's nodes.</param>
    /// <returns>The results, one per node.</returns>
    /// <remarks>
    ///   With a result for every node, a job that has not been inspected reports as
    ///   incomplete rather than as having nothing left to do.
    /// </remarks>
    public static List<JobNodeResult> MaterializeResults(IEnumerable<JobNode> nodes)
    {
        var results = new List<JobNodeResult>();
        Walk(nodes);
        return results;

        void Walk(IEnumerable<JobNode> current)
        {
            foreach (var node in current)
            {
                results.Add(new JobNodeResult { NodeId = node.NodeId });
                // Children are added right after their parent, so the list is in depth first order
                // with one result per node at every depth.
                Walk(node.Children);
            }
        }
    }

    /// <summary>Says whether a node has everything the template asks of it.</summary>
    /// <param name="node">The node.</param>
    /// <param name="result">What the node produced, or null if nothing has been produced yet.</param>
    /// <returns>True if the node is complete.</returns>
    /// <remarks>
    ///   Separate from the verdict, because a step can be wholly missing while there is
    ///   nothing to grade, and the inspector needs to know which steps are still open without
    ///   running the whole evaluation.
    /// </remarks>
    public static bool IsNodeComplete(JobNode node, JobNodeResult? result)
    {
        if (result is null)
        {
            return false;
        }

        // A skip only counts for an optional step; a skipped required step falls through and is
        // judged on what it holds.
        if (result.Skipped && node.Optional)
        {
            return true;
        }

        // The photo check comes before the kind check, so a step with all its readings but no
        // photo stays open.
        if (node.PhotoRequired && result.PhotoFileIds.Count == 0)
        {
            return false;
        }

        // Position and image steps need at least one reading even when RepeatCount is zero or
        // negative. A series with MinCount 0 has no count to meet and only finishes once
        // CompletedAt is set.
        return node.Kind switch
        {
            JobNodeKind.Position => result.MeasurementIds.Count >= Math.Max(1, node.RepeatCount),
            JobNodeKind.ImageAnalysis => result.MeasurementIds.Count >= Math.Max(1, node.RepeatCount),
            JobNodeKind.Series => result.MeasurementIds.Count >= Math.Max(0, node.MinCount)
                                  && (node.MinCount > 0 || result.CompletedAt != null),
            JobNodeKind.Instruction => node.Check switch
            {
                JobCheckKind.None => result.CompletedAt != null,

                // A confirmation needs an affirmative answer; "no" is not done.
                JobCheckKind.Confirm => result.Value == "true",

                _ => !string.IsNullOrWhiteSpace(result.Value),
            },

            _ => false,
        };
    }

    /// <summary>Evaluates one rule against a set of readings.</summary>
    /// <param name="rule">The rule.</param>
    /// <param name="nodeId">The node the rule is attached to, or null for a job level rule.</param>
    /// <param name="readings">The readings the rule applies to.</param>
    /// <param name="references">Resolves a tolerance model by its id.</param>
    /// <param name="header">The job's header values, which may hold the size the limits scale with.</param>
    /// <returns>The result.</returns>
    public static RuleResult EvaluateRule(AcceptanceRule rule,
                                          string? nodeId,
                                          IReadOnlyList<JobReading> readings,
                                          Func<string, ReferenceTolerance?> references,
                                          IReadOnlyDictionary<string, string>? header = null)
    {
        // Readings that lack the rule's metric are left out rather than counted as zero, so Count
        // reflects only readings that carry it.
        var values = readings.Where(reading => reading.Values.ContainsKey(rule.MetricId))
                             .Select(reading => reading.Values[rule.MetricId])
                             .ToList();

        // The limits are resolved before scaling, so a reference's limits scale the same way
        // stated ones do.
        var (lower, upper, warningLower, warningUpper) = ResolveLimits(rule, references);
        var threshold = rule.Threshold;

        // The limits scale with the size entered in the header under the rule's scale field.
        // If the size was not entered the check does not run, as the rule withholds its
        // limits rather than assuming a size.
        if (!string.IsNullOrEmpty(rule.ScaleFieldId))
        {
            double? scale = null;
            if (header is not null
                && header.TryGetValue(rule.ScaleFieldId, out var text)
                && double.TryParse(text.Replace(',', '.'), NumberStyles.Float,
                                   CultureInfo.InvariantCulture, out var parsed))
            {
                scale = parsed;
            }

            // For example, with limits 0.1 to 0.3 and a header size of 2, a Mean rule is judged
            // against 0.2 to 0.6.
            switch (rule.Statistic)
            {
                case RuleStatistic.ShareBelow:
                case RuleStatistic.ShareAbove:
                    // A share is a proportion of the readings, which does not move with the
                    // size of the part, so its limits are kept and only the threshold that
                    // says what counts as below or above scales with the size.
                    threshold = threshold * scale;
                    // Without a scale the threshold is null as well, and the share cannot be
                    // computed.
                    if (scale is null)
                    {
                        lower = upper = warningLower = warningUpper = null;
                    }
                    break;

                default:
                    if (scale is double s)
                    {
                        lower = lower * s;
                        upper = upper * s;
                        warningLower = warningLower * s;
                        warningUpper = warningUpper * s;
                    }
                    else
                    {
                        lower = upper = warningLower = warningUpper = null;
                    }
                    break;
            }
        }

        var result = new RuleResult
        {
            RuleId = rule.RuleId,
            NodeId = nodeId,
            MetricId = rule.MetricId,
            Count = values.Count,
            Lower = lower,
            Upper = upper,
            WarningLower = warningLower,
            WarningUpper = warningUpper,
        };

        // Too few readings is not a fail; the rule simply cannot be judged yet. Showing the
        // limits lets the inspector see whether a further measurement will carry it under,
        // rather than being left with no indication of what is missing.
        if (values.Count < Math.Max(1, rule.MinReadings) && rule.Statistic != RuleStatistic.Count)
        {
            return result;
        }

        if (rule.Statistic == RuleStatistic.Each)
        {
            // Each reading is judged on its own, so the rule reports the reading that
            // judges worst, by how far it sits outside its limits, and the verdict follows
            // from that reading.
            JobVerdict? unresolved = null;
            double? judged = null;
            // The first value is always taken because judged is still null, so the starting margin
            // only matters for later comparisons.
            var worst = double.MaxValue;
            foreach (var value in values)
            {
                var verdict = Classify(value, lower, upper, warningLower, warningUpper);
                var margin = Margin(value, lower, upper);
                // A worse verdict wins outright; for equal verdicts the smaller margin wins. For
                // example, with limits 0 to 10, readings 11 and 12 both fail and 12 is reported,
                // having margin -2 against -1.
                if (judged is null || Rank(verdict) > Rank(unresolved)
                    || (Rank(verdict) == Rank(unresolved) && margin < worst))
                {
                    unresolved = verdict;
                    judged = value;
                    worst = margin;
                }
            }

            result.Value = judged;
            result.Verdict = unresolved;
            return result;
        }

        // The threshold passed here is the scaled one, so a share rule counts readings against the
        // size adjusted cut.
        result.Value = JobStatistics.Compute(rule.Statistic, values, threshold);
        result.Verdict = result.Value is { } statistic
            ? Classify(statistic, lower, upper, warningLower, warningUpper)
            : null;
        return result;
    }

    /// <summary>Compares a value against its limits.</summary>
    /// <param name="value">The value.</param>
    /// <param name="lower">The lower limit, if any.</param>
    /// <param name="upper">The upper limit, if any.</param>
    /// <param name="warningLower">The lower warning limit, if any.</param>
    /// <param name="warningUpper">The upper warning limit, if any.</param>
    /// <returns>The verdict, or null if no limit was given.</returns>
    public static JobVerdict? Classify(double value,
                                       double? lower,
                                       double? upper,
                                       double? warningLower,
                                       double? warningUpper)
    {
        if (lower is null && upper is null && warningLower is null && warningUpper is null)
        {
            return null;
        }

        // A value past an error limit fails even when it also lies past a warning limit, so fail
        // always outranks warning.
        if (lower is not null && value < lower || upper is not null && value > upper)
        {
            return JobVerdict.Fail;
        }

        if (warningLower is not null && value < warningLower || warningUpper is not null && value > warningUpper)
        {
            return JobVerdict.Warning;
        }

        return JobVerdict.Pass;
    }

    private static (double? Lower, double? Upper, double? WarningLower, double? WarningUpper)
        ResolveLimits(AcceptanceRule rule, Func<string, ReferenceTolerance?> references)
    {
        // Any single stated limit counts as literal, so a rule with only an upper bound never
        // falls back to its reference.
        var literal = rule.Lower is not null || rule.Upper is not null
                      || rule.WarningLower is not null || rule.WarningUpper is not null;

        // A rule that states no limits of its own takes them from its reference, but only
        // for statistics that are measured values themselves; a spread or a share is never
        // judged against a reference's value.
        if (literal
            || string.IsNullOrEmpty(rule.ReferenceId)
            || rule.Statistic is not (RuleStatistic.Each or RuleStatistic.Mean or RuleStatistic.Median
                                      or RuleStatistic.Min or RuleStatistic.Max))
        {
            return (rule.Lower, rule.Upper, rule.WarningLower, rule.WarningUpper);
        }

        var reference = references(rule.ReferenceId);
        if (reference is null || !reference.Values.TryGetValue(rule.MetricId, out var tolerance))
        {
            // When the reference or its metric is missing, no limits remain and Classify returns
            // no verdict.
            return (null, null, null, null);
        }

        // For example, a tolerance value of 5 with error bounds 0.2 and 0.3 gives limits 4.8 to
        // 5.3.
        return (tolerance.Value - tolerance.ErrorLower,
                tolerance.Value + tolerance.ErrorUpper,
                tolerance.Value - tolerance.WarningLower,
                tolerance.Value + tolerance.WarningUpper);
    }

    /// <summary>The distance of a value from the nearer of its limits; larger is safer.</summary>
    /// <param name="value">The value.</param>
    /// <param name="lower">The lower limit, if any.</param>
    /// <param name="upper">The upper limit, if any.</param>
    /// <returns>The margin, or the largest possible margin when no limit is given.</returns>
    private static double Margin(double value, double? lower, double? upper)
    {
        // Outside a limit the margin turns negative, so the reading farthest beyond it has the
        // smallest margin.
        var towardsLower = lower is { } low ? value - low : double.MaxValue;
        var towardsUpper = upper is { } high ? high - value : double.MaxValue;
        return Math.Min(towardsLower, towardsUpper);
    }

    private sealed class Context
    {
        private JobTemplate _template;
        private IReadOnlyDictionary<string, JobNodeResult> _results;
        private IReadOnlyDictionary<string, JobReading> _readings;
        private Func<string, ReferenceTolerance?> _references;
        private JobEvaluation _evaluation;
        private IReadOnlyDictionary<string, string>? _header;

        public Context(JobTemplate template,
                       IReadOnlyDictionary<string, JobNodeResult> results,
                       IReadOnlyDictionary<string, JobReading> readings,
                       Func<string, ReferenceTolerance?> references,
                       JobEvaluation evaluation,
                       IReadOnlyDictionary<string, string>? header)
        {
            _template = template;
            _results = results;
            _readings = readings;
            _references = references;
            _evaluation = evaluation;
            _header = header;
        }

        public (JobVerdict? Verdict, bool Complete) EvaluateNode(JobNode node, JobNode? parent)
        {
            _results.TryGetValue(node.NodeId, out var result);

            var verdict = (JobVerdict?)null;

            // A branch's completeness comes from its children, because a branch has no result
            // of its own that could say whether it was finished.
            bool complete;
            // A decision node is complete only when all its children are; one with no children
            // counts as complete.
            if (node.Kind == JobNodeKind.Decision)
            {
                complete = true;
                foreach (var child in node.Children)
                {
                    var (childVerdict, childComplete) = EvaluateNode(child, node);
                    verdict = VerdictClassifier.Worse(verdict, childVerdict);
                    complete &= childComplete;
                }

                if (node.Children.Count == 0)
                {
                    complete = true;
                }
            }
            else
            {
                complete = JobEvaluator.IsNodeComplete(node, result);
            }

            // A skipped optional step carries no verdict and nothing remains to be done,
            // whatever any of its rules say.
            if (result is { Skipped: true } && node.Optional)
            {
                _evaluation.NodeVerdicts[node.NodeId] = null;
                _evaluation.NodeComplete[node.NodeId] = true;
                return (null, true);
            }

            // ReadingsOf also collects the node's descendants, so a branch's rules judge every
            // reading below it.
            var readings = ReadingsOf(EnumerateOnce()).ToList();

            IEnumerable<JobNode> EnumerateOnce() => [node];

            // A confirmation has no reading of its own, but its rules judge what the
            // inspector entered, so that value is carried in as the node's reading under the
            // reserved id and the same rules machinery applies to it.
            if (node.Kind == JobNodeKind.Instruction)
            {
                verdict = VerdictClassifier.Worse(verdict, CheckVerdict(node, result));
                // Only a value that parses as an invariant number becomes a reading; "true" or a
                // choice label adds none, and a comma decimal is not accepted here.
                if (result?.Value != null
                    && double.TryParse(result.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var checkValue))
                {
                    readings.Add(new JobReading(node.NodeId,
                                                new Dictionary<string, double>
                                                    { [JobEvaluator.CheckValueMetricId] = checkValue }));
                }
            }

            foreach (var rule in node.Rules)
            {
                var result2 = JobEvaluator.EvaluateRule(rule, node.NodeId, readings, _references, _header);
                _evaluation.RuleResults.Add(result2);
                verdict = VerdictClassifier.Worse(verdict, result2.Verdict);
            }

            // A child is also judged by its parent's "each reading" rules.
            var seriesRules = parent?.Rules.Where(rule => rule.Statistic == RuleStatistic.Each).ToList()
                              ?? new List<AcceptanceRule>();
            foreach (var rule in seriesRules)
            {
                var result2 = JobEvaluator.EvaluateRule(rule, node.NodeId, readings, _references, _header);
                verdict = VerdictClassifier.Worse(verdict, result2.Verdict);
            }

            // A position, series or image step with no rules of its own or from its parent is
            // graded against its reference.
            if (node.Rules.Count == 0 && seriesRules.Count == 0
                && node.Kind is JobNodeKind.Position or JobNodeKind.Series or JobNodeKind.ImageAnalysis)
            {
                verdict = VerdictClassifier.Worse(verdict, ReferenceVerdict(node, parent, readings));
            }

            _evaluation.NodeVerdicts[node.NodeId] = verdict;
            _evaluation.NodeComplete[node.NodeId] = complete;
            return (verdict, complete);
        }

        public IEnumerable<JobReading> ReadingsOf(IEnumerable<JobNode> nodes)
        {
            foreach (var node in nodes)
            {
                if (_results.TryGetValue(node.NodeId, out var result))
                {
                    foreach (var id in result.MeasurementIds)
                    {
                        if (_readings.TryGetValue(id, out var reading))
                        {
                            yield return reading;
                        }
                    }
                }

                foreach (var reading in ReadingsOf(node.Children))
                {
                    yield return reading;
                }
            }
        }

        /// <summary>Grades a node's readings against the reference given for them on the node, its parent, or the template.</summary>
        private JobVerdict? ReferenceVerdict(JobNode node, JobNode? parent, IReadOnlyList<JobReading> nodeReadings)
        {
            // The node's own reference takes precedence over its parent's, and the parent's over
            // the template default.
            var referenceId = node.ReferenceId ?? parent?.ReferenceId ?? _template.DefaultReferenceId;
            if (string.IsNullOrEmpty(referenceId) || _references(referenceId) is not { } reference)
            {
                return null;
            }

            JobVerdict? verdict = null;
            foreach (var measurement in nodeReadings)
            {
                foreach (var (metricId, value) in measurement.Values)
                {
                    if (reference.Values.TryGetValue(metricId, out var tolerance))
                    {
                        verdict = VerdictClassifier.Worse(verdict, VerdictClassifier.Classify(tolerance, value));
                    }
                }
            }

            return verdict;
        }

        /// <summary>Judges a confirmation against its expected answer, when it has one.</summary>
        /// <param name="node">The step.</param>
        /// <param name="result">The inspector's entry, if any.</param>
        /// <returns>The verdict, or null if there is no expected answer to judge it by.</returns>
        private static JobVerdict? CheckVerdict(JobNode node, JobNodeResult? result)
        {
            if (node.Check is not (JobCheckKind.YesNo or JobCheckKind.Choice)
                || string.IsNullOrWhiteSpace(node.ExpectedValue)
                || string.IsNullOrWhiteSpace(result?.Value))
            {
                return null;
            }

            // The comparison ignores case and surrounding whitespace, so " Yes" matches "yes".
            return string.Equals(node.ExpectedValue.Trim(), result.Value.Trim(), StringComparison.OrdinalIgnoreCase)
                       ? JobVerdict.Pass
                       : JobVerdict.Fail;
        }
    }

    /// <summary>Orders a verdict by severity, so the worst reading can be told from its margin.</summary>
    /// <param name="verdict">The verdict, or null where no limit applies.</param>
    /// <returns>The rank; a missing verdict ranks below them all.</returns>
    private static int Rank(JobVerdict? verdict) => verdict is { } value ? (int)value : -1;
}
