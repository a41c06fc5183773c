/*
 * Stores job templates and jobs in the vault's job database and raises change events after each
 * write that succeeds. A job created from a template carries a copy of that template, its parts,
 * its empty results and a result bundle for its measurements. UpdateJob and ChangeJob write under
 * one shared lock. ChangeJob loads the job, applies the caller's change, evaluates it and saves
 * it, all while holding that lock. Evaluation reads the linked measurements through the
 * measurement service and the tolerances through the comparison service. UpdateDataState scans the
 * jobs after measurements are deleted or recycled and records any data loss on each affected job.
 */
using Zalralix.Services;
using Zalralix.Services.Jobs;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Jobs;

namespace Zalralix.NativeCore.Services;

public class JobService : IJobService {

    private IDbProvider sq;
    private IMeasurementService sr;
    private IComparisonService ss;

    /// <summary>
    /// LoadReadings streams the whole bundle once when a job links more than this many distinct
    /// measurement ids. With 25 ids it takes the bulk path; with 24 it fetches each measurement by
    /// id.
    /// </summary>
    private const int BulkThreshold = 24;
    /// <summary>
    /// Has a single permit, so UpdateJob and ChangeJob writes never overlap. SemaphoreSlim is not
    /// re-entrant, so code running inside the lock, such as a ChangeJob delegate, must not call
    /// UpdateJob or ChangeJob, or it waits forever.
    /// </summary>
    private readonly SemaphoreSlim _jobLock;

    public JobService(IDbProvider dbProvider, IMeasurementService measurementService, IComparisonService comparisonService) {
        sq = dbProvider;
        sr = measurementService;
        ss = comparisonService;
        _jobLock = new SemaphoreSlim(1, 1);
    }

    private Jalsavo.Vault.Database.IJobDbService Database => sq.JobDb;
    /// <summary>
    /// Every database call reads this property, so each method throws here before touching storage
    /// when the provider has no vault id.
    /// </summary>
    private string VaultId => sq.VaultId ?? throw new InvalidOperationException("Database not initialized");

    public event Action? OnTemplatesChanged;
    public event Action? OnJobsChanged;
    public event Action<string>? JobChanged;

    public Task<IEnumerable<JobTemplate>> GetTemplates() {
        return Database.GetTemplates(VaultId);
    }

    public Task<JobTemplate?> GetTemplate(string id) {
        return Database.GetTemplate(VaultId, id);
    }

    public async Task<JobTemplate> CreateTemplate(JobTemplate template) {
        // A new template always starts at version 1, whatever version it arrives with.
        // UpdateTemplate then raises it by one on each save, and jobs record that number as
        // TemplateVersion.
        template.Version = 1;
        template.LastModified = DateTime.Now;

        var created = await Database.AddTemplate(VaultId, template);
        OnTemplatesChanged?.Invoke();
        return created;
    }

    public async Task UpdateTemplate(JobTemplate template) {
        template.Version += 1;
        template.LastModified = DateTime.Now;

        await Database.UpdateTemplate(VaultId, template);
        OnTemplatesChanged?.Invoke();
    }

    public async Task<bool> DeleteTemplate(string id) {
        var deleted = await Database.DeleteTemplate(VaultId, id);
        // Listeners are notified only when a row was actually removed.
        if (deleted) {
            OnTemplatesChanged?.Invoke();
        }

        return deleted;
    }

    public async Task<JobTemplate?> DuplicateTemplate(string id, string name) {
        var source = await GetTemplate(id);
        if (source == null) {
            return null;
        }

        // Clearing Identifier makes the stored copy a new template rather than an overwrite. The
        // with expression copies shallowly, so Metadata gets its own dictionary to keep edits to
        // the copy off the source, while Nodes stays shared.
        var copy = source with {
            Identifier = null,
            Name = name,
            Metadata = new Dictionary<string, string?>(source.Metadata)
        };

        return await CreateTemplate(copy);
    }

    public Task<IEnumerable<Jalsavo.DataVault.Entities.Business.Jobs.Job>> GetJobs() {
        return Database.GetJobs(VaultId);
    }

    public Task<Jalsavo.DataVault.Entities.Business.Jobs.Job?> GetJob(string id) {
        return Database.GetJob(VaultId, id);
    }

    public async Task<Jalsavo.DataVault.Entities.Business.Jobs.Job> CreateJobFromTemplate(string templateId,
                                                                      string jobName,
                                                                      string? targetBundleId = null,
                                                                      IReadOnlyDictionary<string, string>? headerValues = null,
                                                                      string? operatorName = null) {
        var template = await GetTemplate(templateId)
            ?? throw new InvalidOperationException($"Job template '{templateId}' was not found.");

        // A supplied bundle id is used as given. Without one, a new bundle named after the job is
        // created, and the method throws if that returns null.
        var bundleId = targetBundleId ?? await sr.CreateMeasurementBundle(jobName)
            ?? throw new InvalidOperationException("Could not create a result bundle for the job.");

        // The template object itself is stored as the snapshot, and the job starts as Draft. For
        // header values, blank entries are dropped and the rest are trimmed, so {"Lot":" A1
        // ","Note":" "} becomes {"Lot":"A1"}.
        var job = new Jalsavo.DataVault.Entities.Business.Jobs.Job {
            Name = jobName,
            TemplateId = template.Identifier,
            TemplateVersion = template.Version,
            TemplateSnapshot = template,
            Status = JobStatus.Draft,
            CreatedAt = DateTime.Now,
            ResultBundleId = bundleId,
            Operator = string.IsNullOrWhiteSpace(operatorName) ? null : operatorName.Trim(),
            HeaderValues = headerValues?
                .Where(pair => !string.IsNullOrWhiteSpace(pair.Value))
                .ToDictionary(pair => pair.Key, pair => pair.Value.Trim()) ?? new Dictionary<string, string>(),
            Results = JobEvaluator.MaterializeResults(template.Nodes),
            PartSnapshots = await PartSnapshots(template)
        };
        var created = await Database.AddJob(VaultId, job);
        OnJobsChanged?.Invoke();
        return created;
    }

    /// <summary>
    /// Copies of the parts the template names, so the job survives a part being
    /// changed or deleted later.
    /// </summary>
    private async Task<List<Part>> PartSnapshots(JobTemplate template) {
        var parts = new List<Part>();
        // Part ids are gathered from nodes at every depth and deduplicated. A part the database no
        // longer has is skipped without an error.
        foreach (var partId in Walk(template.Nodes).Select(node => node.PartId).OfType<string>().Distinct()) {
            var part = await sq.PartDb.GetPart(VaultId, partId);
            if (part != null) {
                parts.Add(part);
            }
        }
        return parts;
    }

    /// <summary>
    /// Yields nodes depth first, each parent before its children.
    /// </summary>
    private static IEnumerable<JobNode> Walk(IEnumerable<JobNode> nodes) {
        foreach (var node in nodes) {
            yield return node;
            foreach (var child in Walk(node.Children)) {
                yield return child;
            }
        }
    }

    public async Task UpdateJob(Jalsavo.DataVault.Entities.Business.Jobs.Job job) {
        await _jobLock.WaitAsync();
        try {
            await Database.UpdateJob(VaultId, job);
        } finally {
            _jobLock.Release();
        }
        // Events fire after the lock is released, so a handler can call UpdateJob or ChangeJob
        // without waiting on a lock it already holds.
        Raise(job.Identifier);
    }

    public async Task<Jalsavo.DataVault.Entities.Business.Jobs.Job?> ChangeJob(string jobId,
                                                                                Func<Jalsavo.DataVault.Entities.Business.Jobs.Job, Task> change) {
        Jalsavo.DataVault.Entities.Business.Jobs.Job? job;

        // Load, apply, evaluate and write back under one lock: two overlapping
        // mutations must not clobber each other's changes.
        await _jobLock.WaitAsync();
        try {
            job = await Database.GetJob(VaultId, jobId);
            if (job == null) {
                return null;
            }

            await change(job);
            // Results are recomputed after every change, and the readings and references are
            // reloaded inside the lock.
            await Evaluate(job);

            await Database.UpdateJob(VaultId, job);
        } finally {
            _jobLock.Release();
        }

        Raise(jobId);
        return job;
    }

    /// <summary>
    /// OnJobsChanged always fires. JobChanged fires only when there is an id to report.
    /// </summary>
    private void Raise(string? jobId) {
        OnJobsChanged?.Invoke();
        if (jobId != null) {
            JobChanged?.Invoke(jobId);
        }
    }

    public async Task<bool> DeleteJob(string id) {
        var deleted = await Database.DeleteJob(VaultId, id);
        if (deleted) {
            OnJobsChanged?.Invoke();
        }

        return deleted;
    }

    public async Task<Dictionary<string, JobReading>> LoadReadings(Jalsavo.DataVault.Entities.Business.Jobs.Job job) {
        var readings = new Dictionary<string, JobReading>();
        if (job.ResultBundleId == null) {
            return readings;
        }

        // Holds the distinct measurement ids linked from all results of the job.
        var linked = job.Results.SelectMany(result => result.MeasurementIds).ToHashSet();
        if (linked.Count == 0) {
            return readings;
        }

        // One open handle serves the whole job when many measurements are linked,
        // instead of opening the bundle once per measurement.
        if (linked.Count > BulkThreshold
            && await sr.GetMeasurementBundle(job.ResultBundleId) is { } vault) {
            // Keeps only the streamed measurements that the job links. If the bundle cannot be
            // opened, control falls through to the per-id loop below.
            await foreach (var measurement in sr.GetSortedMeasurements(vault, null, true, default, 0, int.MaxValue)) {
                if (measurement.Identifier != null && linked.Contains(measurement.Identifier)) {
                    readings[measurement.Identifier] = JobReadings.From(measurement);
                }
            }

            return readings;
        }

        foreach (var measurementId in linked) {
            var measurement = await sr.GetCompactMeasurement(job.ResultBundleId, measurementId);
            if (measurement != null) {
                readings[measurementId] = JobReadings.From(measurement);
            }
        }

        return readings;
    }

    public async Task<JobEvaluation> Evaluate(Jalsavo.DataVault.Entities.Business.Jobs.Job job,
                            IReadOnlyDictionary<string, JobReading>? readings = null) {
        // A caller can pass readings it already has to skip loading them again.
        readings ??= await LoadReadings(job);

        var references = new Dictionary<string, ReferenceTolerance?>();
        // Each distinct reference is fetched once. A missing one is stored as null, which the
        // evaluator receives through GetValueOrDefault.
        foreach (var id in ReferenceIds(job.TemplateSnapshot)) {
            references[id] = await ss.GetReference(id);
        }

        var evaluation = JobEvaluator.Evaluate(job, readings, id => references.GetValueOrDefault(id));
        // This writes the outcome onto the job object only. Saving it is the caller's job, as
        // ChangeJob does.
        JobEvaluator.Apply(job, evaluation);
        return evaluation;
    }

    /// <summary>
    /// One reading against its reference. Null when there is no reference or the
    /// reference has no tolerance for the metric.
    /// </summary>
    public async Task<JobVerdict?> EvaluateReading(string referenceId, string metricId, double value) {
        // An empty id returns null without asking the comparison service.
        if (string.IsNullOrEmpty(referenceId)) {
            return null;
        }

        var reference = await ss.GetReference(referenceId);
        if (reference == null || !reference.Values.TryGetValue(metricId, out var tolerance)) {
            return null;
        }

        return VerdictClassifier.Classify(tolerance, value);
    }

    public async Task UpdateDataState(IReadOnlyCollection<string>? touched, string? deletedBy = null, string? table = null, bool leaving = false) {
        // A null touched list means every linked job is checked, because the overlap filter below
        // is skipped.
        var concerned = touched?.ToHashSet(StringComparer.Ordinal);
        var recycled = (await sq.MeasurementsDb.GetRecycledMeasurements(VaultId, null))
            .Select(item => item.MeasurementId).ToHashSet(StringComparer.Ordinal);
        // Readings about to leave count as in the bin already.
        if (leaving && concerned != null) {
            // When leaving is set, the touched ids count as recycled here and are also removed
            // from each bundle's live set below.
            recycled.UnionWith(concerned);
        }

        foreach (var job in await Database.GetJobs(VaultId)) {
            var linked = job.Results.SelectMany(result => result.MeasurementIds).ToHashSet(StringComparer.Ordinal);
            // A job is skipped when it links no measurements or when none of its links are among
            // the touched ids.
            if (linked.Count == 0 || (concerned != null && !linked.Overlaps(concerned))) {
                continue;
            }

            // Live holds the ids still present in the job's bundle. A job without a bundle has an
            // empty live set.
            var live = string.IsNullOrEmpty(job.ResultBundleId)
                ? new HashSet<string>(StringComparer.Ordinal)
                : (await sq.MeasurementsDb.GetCompactMeasurementIds(VaultId, job.ResultBundleId)).ToHashSet(StringComparer.Ordinal);
            if (leaving && concerned != null) {
                live.ExceptWith(concerned);
            }

            var state = JobDataLoss.Classify(linked, live, recycled, concerned);
            // The job is written only when Change reports a difference. Each write goes through
            // UpdateJob, which takes the lock and raises events per job.
            if (JobDataLoss.Change(job, state, DateTime.Now, deletedBy, table)) {
                await UpdateJob(job);
            }
        }
    }

    /// <summary>
    /// Collects the template's default reference, every node's reference, the rules of nodes at any
    /// depth and the template-level rules. A null template yields an empty set.
    /// </summary>
    private static HashSet<string> ReferenceIds(JobTemplate? template) {
        var ids = new HashSet<string>();
        if (template == null) {
            return ids;
        }

        if (!string.IsNullOrEmpty(template.DefaultReferenceId)) {
            ids.Add(template.DefaultReferenceId!);
        }

        void Walk(IEnumerable<JobNode> nodes) {
            foreach (var node in nodes) {
                if (!string.IsNullOrEmpty(node.ReferenceId)) {
                    ids.Add(node.ReferenceId!);
                }

                AddRules(node.Rules);
                Walk(node.Children);
            }
        }

        void AddRules(IEnumerable<AcceptanceRule> rules) {
            foreach (var rule in rules.Where(rule => !string.IsNullOrEmpty(rule.ReferenceId))) {
                ids.Add(rule.ReferenceId!);
            }
        }

        Walk(template.Nodes);
        AddRules(template.Rules);

        return ids;
    }
}
