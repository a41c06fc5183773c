using System.Globalization;
using Jalsavo.DataVault.Entities.Business.Jobs;

namespace Zalralix.Services.Jobs
{
    // What happened to the data behind a job.
    //
    // A run whose data is in the Recycle Bin or deleted is frozen: its verdict, its node results
    // and its chosen rule metrics are taken from the run itself. The state, when and by whom the
    // data was deleted, the table it read from, the status before the freeze and the ids recycled
    // alongside it are kept in the job's metadata.
    public static class JobDataLoss
    {
        private const string StateKey = "omx.data.state";     // "recycled" or "deleted"
        private const string DeletedAtKey = "omx.data.deletedAt";
        private const string DeletedByKey = "omx.data.deletedBy";
        private const string TableKey = "omx.data.table";     // schema the deleted run read from
        private const string PurgedAtKey = "omx.data.purgedAt";
        private const string StatusBeforeKey = "omx.data.statusBefore";  // status the job carried before it was frozen
        private const string BinnedKey = "omx.data.binned";             // the nodes, rules and templates recycled with it, as ids

        private const string Recycled = "recycled";
        private const string Gone = "deleted";

        /// <summary>
        /// A missing or unrecognised state marker reads as Intact, so a job with no markers is
        /// never frozen.
        /// </summary>
        public static JobDataState StateOf(Job job)
        {
            return job.Metadata.GetValueOrDefault(StateKey) switch
            {
                Recycled => JobDataState.InRecycleBin,
                Gone => JobDataState.Deleted,
                _ => JobDataState.Intact
            };
        }

        public static bool IsFrozen(Job job) => StateOf(job) != JobDataState.Intact;

        public static DateTime? DeletedAt(Job job) => Time(job, DeletedAtKey);
        public static DateTime? PurgedAt(Job job) => Time(job, PurgedAtKey);
        public static string DeletedBy(Job job) => job.Metadata.GetValueOrDefault(DeletedByKey);
        public static string Table(Job job) => job.Metadata.GetValueOrDefault(TableKey);

        // The rules, nodes and templates that were recycled alongside this job, by id.
        public static IReadOnlySet<string> Binned(Job job)
        {
            // No marker gives an empty set; ids are split on commas, so an id holding a comma
            // would come back as two.
            return (job.Metadata.GetValueOrDefault(BinnedKey) ?? "")
                .Split(',', StringSplitOptions.RemoveEmptyEntries)
                .ToHashSet(StringComparer.Ordinal);
        }

        // Adds to the record, so a job recycled twice over keeps every id it recycled.
        // False when there was nothing new to record.
        public static bool RememberBinned(Job job, IEnumerable<string> ids)
        {
            var binned = Binned(job).ToHashSet(StringComparer.Ordinal);
            // Every id is added before the result is checked, because the Add comes first in the
            // "||" and is never short-circuited by an earlier success.
            if (!ids.Aggregate(false, (added, id) => binned.Add(id) || added)) return false;

            // Sorted ordinally, so the same set of ids always writes the same string whatever
            // order they were added in.
            job.Metadata[BinnedKey] = string.Join(",", binned.Order(StringComparer.Ordinal));
            return true;
        }

        // What data a job's referenced objects currently point at. A linked id that is not live
        // and not in the bin is deleted, unless concerned is given and does not name it; when
        // every missing id is in the bin the job is in the bin.
        public static JobDataState Classify(
            IReadOnlyCollection<string> linked,
            IReadOnlySet<string> live,
            IReadOnlySet<string> recycled,
            IReadOnlySet<string>? concerned = null)
        {
            // Linked ids that are live never count toward either state.
            var missing = linked.Where(id => !live.Contains(id)).ToList();
            // A missing id outside concerned is ignored rather than counted as deleted, but it
            // still makes the job InRecycleBin when it is in the bin.
            if (missing.Any(id => !recycled.Contains(id) && (concerned is null || concerned.Contains(id))))
                return JobDataState.Deleted;

            return missing.Any(recycled.Contains) ? JobDataState.InRecycleBin : JobDataState.Intact;
        }

        // Moves a job between the states; only the state and the markers behind it change here.
        // True when anything changed.
        public static bool Change(Job job, JobDataState state, DateTime now, string by, string table)
        {
            var was = StateOf(job);
            // Deleted is final: no call moves a deleted job back, so a restore after a purge
            // returns false.
            if (state == was || was == JobDataState.Deleted) return false;

            if (state == JobDataState.Intact)
            {
                // Restored: the job gets back the status it had before it was frozen.
                if (job.Metadata.GetValueOrDefault(StatusBeforeKey) is { } status &&
                    Enum.TryParse(status, out JobStatus before))
                    job.Status = before;
                // Every marker is removed, including the binned ids, so a later freeze starts its
                // record afresh.
                foreach (var key in new[] { StateKey, DeletedAtKey, DeletedByKey, TableKey, PurgedAtKey, StatusBeforeKey, BinnedKey })
                    job.Metadata.Remove(key);
                return true;
            }

            // Going from the bin to deleted skips this block, so the first deletion time, actor,
            // table and previous status are kept.
            if (was == JobDataState.Intact)
            {
                // The first freeze: keep when it was frozen, by whom, from which table, and the
                // status it was in.
                job.Metadata[DeletedAtKey] = now.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(by)) job.Metadata[DeletedByKey] = by;
                if (!string.IsNullOrWhiteSpace(table)) job.Metadata[TableKey] = table;
                job.Metadata[StatusBeforeKey] = job.Status.ToString();
                // A run still running or idle cannot finish once its data is gone, so it is
                // settled as Aborted; the status it had is stored first.
                if (job.Status is JobStatus.InProgress or JobStatus.Draft)
                    job.Status = JobStatus.Aborted;
            }

            if (state == JobDataState.Deleted)
                job.Metadata[PurgedAtKey] = now.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

            job.Metadata[StateKey] = state == JobDataState.Deleted ? Gone : Recycled;
            return true;
        }

        // The evaluation a frozen job is shown from. Its verdict, its node results and its chosen
        // rule metrics are the ones it recorded.
        public static JobEvaluation Freeze(Job job, JobEvaluation evaluation)
        {
            // Verdicts come only from the job's results; any computed entry for a node without a
            // stored result is dropped.
            evaluation.NodeVerdicts.Clear();
            foreach (var result in job.Results)
            {
                evaluation.NodeVerdicts[result.NodeId] = result.Verdict;
                // NodeComplete is only set here, never cleared, so a node without a completion
                // time or skip keeps whatever flag the evaluation already held.
                if (result.CompletedAt.HasValue || result.Skipped)
                {
                    // A frozen node did not run here; it is settled as it was.
                    evaluation.NodeComplete[result.NodeId] = true;
                }
            }
            evaluation.RuleResults.Clear();
            evaluation.RuleResults.AddRange(job.RuleResults);
            evaluation.OverallVerdict = job.OverallVerdict;
            return evaluation;
        }

        private static DateTime? Time(Job job, string key)
        {
            // A missing or unparseable value gives null rather than throwing.
            return job.Metadata.GetValueOrDefault(key) is { } value
                   && DateTime.TryParse(value, CultureInfo.InvariantCulture,
                       DateTimeStyles.RoundtripKind, out var at)
                ? at.ToLocalTime()
                : null;
        }
    }
}

namespace Zalralix.Services.Jobs
{
    /// <summary>Whether the measurement data a job's readings point at is still there.</summary>
    public enum JobDataState
    {
        Intact,
        InRecycleBin,
        Deleted
    }

    /// <summary>What an image analysis in a job step gives: values and texts by variable, the metrics they fill, a result image.</summary>
    public sealed class JobImageAnalysisResult
    {
        public Dictionary<string, double> Values { get; } = [];
        public Dictionary<string, string> Texts { get; } = [];
        public List<JobAnalysisMetric> Metrics { get; } = [];
        public List<string> Warnings { get; } = [];
        public byte[]? ResultImage { get; set; }
        public string? Error { get; set; }
        public TimeSpan Duration { get; set; }
        public bool Succeeded => Error is null;
    }
}
