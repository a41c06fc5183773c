using System.Collections.Generic;
using System.Linq;
using Jalsavo.DataVault.Entities.Business.Jobs;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Schema;


namespace Zalralix.Services.Jobs;

/// <summary>
/// Puts the result of a step into the job's result table. Readings land through
/// <see cref="IMeasurementService"/> like any other measurement.
/// </summary>
public sealed class JobRecorder(
    IJobService jobs,
    IMeasurementService measurements,
    IPartService parts,
    IJobImageAnalysisService analysis)
{
    /// <summary>
    /// Grids, colours and batches are stored the same way: the reading is appended to the
    /// job's result table and linked to its step.
    /// </summary>
    public async Task<string> AddReading(
        string jobId,
        string nodeId,
        MeasurementComponentMetaTuple tuple,
        IReadOnlyList<JobAnalysisMetric>? metricInfo = null,
        CancellationToken cancellationToken = default)
    {
        var job = await jobs.GetJob(jobId) ?? throw new InvalidOperationException($"There is no job '{jobId}'.");
        var node = FindNode(job, nodeId) ?? throw new InvalidOperationException($"The job has no step '{nodeId}'.");
        EnsureRunning(job);

        if (node.Kind is not JobNodeKind.Position and not JobNodeKind.Position and not JobNodeKind.Series)
        {
            throw new InvalidOperationException($"'{StepName(node)}' does not take readings.");
        }

        var result = ResultOf(job, nodeId);
        // The count check runs on the job as loaded here, before the append. The entry is updated
        // later inside ChangeJob, so a reading that arrives at the same moment is not counted
        // against this one.
        if (Capacity(node) is { } capacity && result.MeasurementIds.Count >= capacity)
        {
            throw new InvalidOperationException(
                $"'{StepName(node)}' already has all {capacity} readings. Remove one to measure again.");
        }

        if (job.ResultBundleId is null)
        {
            throw new InvalidOperationException("The job has no result table.");
        }

        // The identity of the reading is assigned here, never by the calculation. It is the
        // key of the bundle and the link that keeps the reading tied to its step.
        ArgumentNullException.ThrowIfNull(tuple.Meta);
        // Both identifiers are filled before the append because the bundle is keyed by the
        // measurement id. The source identifier falls back from the meta to a fresh 32-character
        // hex GUID, and the meta then gets the component's value.
        tuple.Meta.MeasurementIdentifier ??= NewMeasurementId();
        if (string.IsNullOrEmpty(tuple.Component.SourceIdentifier))
        {
            tuple.Component.SourceIdentifier = tuple.Meta.SourceIdentifier ?? Guid.NewGuid().ToString("N");
        }

        tuple.Meta.SourceIdentifier ??= tuple.Component.SourceIdentifier;
        tuple.Meta.Timestamp ??= DateTimeOffset.Now;
        // A name that is empty or merely repeats the measurement id is replaced by "job – step",
        // for example "Run 7 – Top edge". Any other name given by the caller is kept.
        tuple.Meta.Name = string.IsNullOrWhiteSpace(tuple.Meta.Name)
            || tuple.Meta.Name == tuple.Meta.MeasurementIdentifier
            ? $"{job.Name} – {StepName(node)}"
            : tuple.Meta.Name;

        // The caller's tags are merged with the job's tags for this step, and duplicates are
        // dropped so that recording the same reading again does not pile up tags.
        tuple.Meta.Tags = (tuple.Meta.Tags ?? [])
            .Concat(JobReadings.Tags(job, node))
            .Distinct()
            .ToArray();
        // The group id is the job identifier and the node id joined by a colon, for example
        // "J42:n3". Readings of one step in one job therefore share a group.
        tuple.Meta.GroupIdentifier ??= job.Identifier + ":" + node.NodeId;
        tuple.Meta.GroupLabel ??= StepName(node);
        ApplyHeaderCategories(job, tuple.Meta);

        await measurements.AppendMeasurementTuples(job.Name, Single(tuple), cancellationToken, job.ResultBundleId);

        var measurementId = tuple.Meta.MeasurementIdentifier!;
        // This reads the reading back by the id assigned above. If the append failed without
        // throwing, this check stops the step from being linked to a missing reading.
        if (await measurements.GetCompactMeasurement(job.ResultBundleId, measurementId) is null)
        {
            // A reading that cannot be read back was not stored, so the job must not look saved.
            throw new InvalidOperationException(
                "The reading could not be stored in the job's table. Details are in the log.");
        }

        // Metric naming runs only after the append, because the columns it renames are created by
        // the append itself.
        if (metricInfo is { Count: > 0 })
        {
            await NameMetrics(job.ResultBundleId, metricInfo);
        }

        // The link is written against the freshly loaded job that ChangeJob passes in, not the
        // copy loaded above. The Contains check keeps the id from being listed twice, and adding a
        // reading clears an earlier skip.
        await jobs.ChangeJob(jobId, changed =>
        {
            var entry = ResultOf(changed, nodeId);
            if (!entry.MeasurementIds.Contains(measurementId))
            {
                entry.MeasurementIds.Add(measurementId);
            }

            entry.Skipped = false;
            MarkStarted(changed);
            return Task.CompletedTask;
        });

        return measurementId;
    }

    /// <summary>
    /// Named values that came from an analysis rather than from a measuring device. They
    /// travel through the same component table as a colour or a grid: an empty measurement
    /// whose components carry a source identifier and a value.
    /// </summary>
    public Task<string> AddValues(
        string jobId,
        string nodeId,
        IReadOnlyDictionary<string, double> values,
        IReadOnlyDictionary<string, string>? texts = null,
        IReadOnlyList<JobAnalysisMetric>? metricInfo = null,
        string? source = null,
        CancellationToken cancellationToken = default)
    {
        if (values.Count is 0 && texts is not { Count: > 0 })
        {
            throw new InvalidOperationException("The reading has no values.");
        }

        // Values that are NaN or infinite are dropped without notice. If every value was
        // non-finite and there were no texts, the joined measurement is stored with no components.
        var components = values
            .Where(pair => double.IsFinite(pair.Value))
            .Select(pair => new MeasurementComponent
            {
                Type = MeasurementTypes.Empty,
                SourceIdentifier = pair.Key,
                Name = metricInfo?.FirstOrDefault(metric =>
                    metric.Id == pair.Key)?.Label,
                Data = new SingleMeasurementData { Value = pair.Value },
            })
            .Concat((texts ?? new Dictionary<string, string>()).Select(pair => new MeasurementComponent
            {
                Type = MeasurementTypes.Empty,
                SourceIdentifier = pair.Key,
                Data = new SingleMeasurementData { Value = pair.Value },
            }))
            .ToList();

        // The same GUID is used as the source identifier of both the meta and the joined
        // component, so AddReading's fallbacks leave it unchanged.
        var identifier = Guid.NewGuid().ToString("N");
        var tuple = new MeasurementComponentMetaTuple
        {
            Meta = new MeasurementMeta
            {
                MeasurementIdentifier = NewMeasurementId(),
                SourceIdentifier = identifier,
                Timestamp = DateTimeOffset.Now,
                Comments = source,
            },
            Component = new MeasurementComponent
            {
                Type = MeasurementTypes.Joined,
                SourceIdentifier = identifier,
                Components = components,
            },
        };

        return AddReading(jobId, nodeId, tuple, metricInfo, cancellationToken);
    }

    /// <summary>
    /// Sends a photo to the analysis and records the result under the step. The photo and
    /// the analysis' result image stay with the job, and the named values go into the result
    /// table through <see cref="AddValues"/>.
    /// </summary>
    public async Task<JobImageAnalysisResult> AddImageAnalysis(
        string jobId,
        string nodeId,
        byte[] image,
        CancellationToken cancellationToken = default)
    {
        var job = await jobs.GetJob(jobId) ?? throw new InvalidOperationException($"There is no job '{jobId}'.");
        var node = FindNode(job, nodeId)
            ?? throw new InvalidOperationException($"The job has no step '{nodeId}'.");

        // The analysis runs before any check of the job state, so a finished or aborted job still
        // has the photo attached here. AddValues then refuses the values through EnsureRunning.
        var result = await analysis.Analyse(image, node.RecipeId, node.AiModelId, cancellationToken);

        var photoIds = new List<string>();
        photoIds.Add(await parts.StoreImage(image, ImageMime.Sniff(image)));
        if (result.ResultImage is not null)
        {
            photoIds.Add(await parts.StoreImage(result.ResultImage, "image/png"));
        }

        await jobs.ChangeJob(jobId, changed =>
        {
            var target = ResultOf(changed, nodeId);
            // The photos are attached before the values are recorded. If AddValues throws, the
            // photos stay on the step.
            target.PhotoFileIds.AddRange(photoIds.Where(id => !target.PhotoFileIds.Contains(id)));
            return Task.CompletedTask;
        });

        if (result.Succeeded && (result.Values.Count > 0 || result.Texts.Count > 0))
        {
            await AddValues(jobId, nodeId, result.Values, result.Texts, result.Metrics,
                "Image analysis", cancellationToken);
        }
        else if (result.Succeeded)
        {
            // A successful analysis with no values is reported to the caller through Error instead
            // of being recorded as an empty reading.
            result.Error = "The analysis reported no values.";
        }

        return result;
    }

    /// <summary>
    /// Puts a reading that already exists under the step - for instance one selected from the
    /// measurement archive. Nothing is copied, so the reading stays where it is for any other
    /// use.
    /// </summary>
    public Task<Job> AssignExisting(string jobId, string nodeId, string measurementId, int? position = null)
    {
        return jobs.ChangeJob(jobId, job =>
        {
            var result = ResultOf(job, nodeId);
            if (!result.MeasurementIds.Contains(measurementId))
            {
                // The position is clamped to the range 0 to Count. With three ids, a position of 9
                // appends at index 3, and -1 inserts at index 0. A null position appends.
                result.MeasurementIds.Insert(
                    Math.Clamp(position ?? result.MeasurementIds.Count, 0, result.MeasurementIds.Count),
                    measurementId);
            }

            MarkStarted(job);
            return Task.CompletedTask;
        });
    }

    public Task<Job> RemoveReading(string jobId, string nodeId, string measurementId)
    {
        return jobs.ChangeJob(jobId, job =>
        {
            ResultOf(job, nodeId).MeasurementIds.Remove(measurementId);
            return Task.CompletedTask;
        });
    }

    public Task<Job> SetAnswer(string jobId, string nodeId, string? value)
    {
        return jobs.ChangeJob(jobId, job =>
        {
            var result = ResultOf(job, nodeId);
            // Clearing the answer also clears CompletedAt. Any non-blank answer resets the
            // completion time to now.
            result.Value = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            result.CompletedAt = result.Value is null ? null : DateTime.Now;
            result.Skipped = false;
            MarkStarted(job);
            return Task.CompletedTask;
        });
    }

    public Task<Job> CompleteStep(string jobId, string nodeId)
    {
        return jobs.ChangeJob(jobId, job =>
        {
            var result = ResultOf(job, nodeId);
            // Completing a step again keeps the first completion time.
            result.CompletedAt ??= DateTime.Now;
            MarkStarted(job);
            return Task.CompletedTask;
        });
    }

    public Task<Job> SetSkipped(string jobId, string nodeId, bool skipped)
    {
        return jobs.ChangeJob(jobId, job =>
        {
            var node = FindNode(job, nodeId);
            // A node id that is not in the template can be skipped, because the required check
            // applies only to nodes that are found.
            if (skipped && node is not null && !node.Optional)
            {
                throw new InvalidOperationException($"'{StepName(node)}' is required and cannot be skipped.");
            }

            ResultOf(job, nodeId).Skipped = skipped;
            return Task.CompletedTask;
        });
    }

    public Task<Job> SetNotes(string jobId, string nodeId, string? notes)
    {
        return jobs.ChangeJob(jobId, job =>
        {
            ResultOf(job, nodeId).Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
            return Task.CompletedTask;
        });
    }

    public async Task<Job?> AddPhoto(string jobId, string nodeId, byte[] image)
    {
        var fileId = await parts.StoreImage(image, ImageMime.Sniff(image));
        return await jobs.ChangeJob(jobId, job =>
        {
            var result = ResultOf(job, nodeId);
            if (!result.PhotoFileIds.Contains(fileId)) result.PhotoFileIds.Add(fileId);
            return Task.CompletedTask;
        });
    }

    public Task<Job?> RemovePhoto(string jobId, string nodeId, string fileId)
    {
        return jobs.ChangeJob(jobId, job =>
        {
            ResultOf(job, nodeId).PhotoFileIds.Remove(fileId);
            return Task.CompletedTask;
        });
    }

    public Task<Job?> Complete(string jobId)
    {
        return jobs.ChangeJob(jobId, job =>
        {
            job.Status = JobStatus.Completed;
            // A job completed without ever being started gets the same time for start and
            // completion.
            job.StartedAt ??= DateTime.Now;
            job.CompletedAt = DateTime.Now;
            return Task.CompletedTask;
        });
    }

    public Task<Job?> Abort(string jobId)
    {
        return jobs.ChangeJob(jobId, job =>
        {
            job.Status = JobStatus.Aborted;
            job.CompletedAt = DateTime.Now;
            return Task.CompletedTask;
        });
    }

    public Task<Job?> Reopen(string jobId)
    {
        return jobs.ChangeJob(jobId, job =>
        {
            job.Status = JobStatus.InProgress;
            job.CompletedAt = null;
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Walk is given the whole template tree, so nested steps are found as well. The first node
    /// with a matching id wins.
    /// </summary>
    public static JobNode? FindNode(Job job, string nodeId) => JobExportBuilder.Walk(job.TemplateSnapshot?.Nodes ?? [])
        .FirstOrDefault(node => node.NodeId == nodeId);

    /// <summary>
    /// This adds a result entry to the job when none exists. Even reads made through it change the
    /// job, and such changes persist only inside ChangeJob.
    /// </summary>
    public static JobNodeResult ResultOf(Job job, string nodeId)
    {
        var existing = job.Results.FirstOrDefault(candidate => candidate.NodeId == nodeId);
        if (existing is not null)
        {
            return existing;
        }

        var fresh = new JobNodeResult { NodeId = nodeId };
        job.Results.Add(fresh);
        return fresh;
    }

    /// <summary>
    /// Positions stop at the recipe's reading count. Series stop at their maximum count when one
    /// is set and are open otherwise. Any other step takes no readings.
    /// </summary>
    public static int? Capacity(JobNode node)
    {
        // Capacity is null for a series without a positive maximum, which means unlimited. It is
        // zero for any other kind, so no reading fits. A position with a repeat count of 0 still
        // takes one reading.
        return node.Kind switch
        {
            JobNodeKind.Position => Math.Max(1, node.RepeatCount),
            JobNodeKind.Series => node.MaxCount is > 0 ? node.MaxCount : null,
            _ => 0,
        };
    }

    /// <summary>
    /// A lowercase hexadecimal text, twenty-four characters long. The first four bytes carry
    /// the current time in seconds, the remaining bytes are random.
    /// </summary>
    public static string NewMeasurementId()
    {
        var bytes = new byte[12];
        Random.Shared.NextBytes(bytes);

        // The seconds are written big-endian, so ids sort by creation time as text. The cast to
        // int limits the time to signed 32-bit seconds.
        var seconds = BitConverter.GetBytes((int)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(seconds);
        }

        seconds.CopyTo(bytes, 0);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private static string StepName(JobNode node)
    {
        return string.IsNullOrWhiteSpace(node.Name) ? node.NodeId : node.Name;
    }

    private static void EnsureRunning(Job job)
    {
        if (job.Status is JobStatus.Completed or JobStatus.Aborted)
        {
            throw new InvalidOperationException(
                $"The job '{job.Name}' is {job.Status.ToString().ToLowerInvariant()}. Reopen it to add readings.");
        }
    }

    private static void MarkStarted(Job job)
    {
        if (job.Status == JobStatus.Draft)
        {
            job.Status = JobStatus.InProgress;
        }

        job.StartedAt ??= DateTime.Now;
    }

    /// <summary>
    /// A header field that carries a batch, a project or a customer becomes the matching meta
    /// column, so the exports fill those without retyping anything.
    /// </summary>
    private static void ApplyHeaderCategories(Job job, MeasurementMeta meta)
    {
        foreach (var field in job.TemplateSnapshot?.HeaderFields ?? [])
        {
            // Header fields that have no value, or only whitespace, are ignored.
            if (!job.HeaderValues.TryGetValue(field.FieldId, out var value) || string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            // Matching is by substring on the id and label together, so "lot" also matches words
            // such as "pilot". Each field fills at most one column, checked in the order batch,
            // project, customer, and the first matching field wins.
            var lowered = (field.FieldId + " " + field.Label).ToLowerInvariant();
            if (meta.Batch is null && (lowered.Contains("batch") || lowered.Contains("charge") || lowered.Contains("lot")))
            {
                meta.Batch = value;
            }
            else if (meta.Project is null && (lowered.Contains("project") || lowered.Contains("projekt")))
            {
                meta.Project = value;
            }
            else if (meta.Customer is null && (lowered.Contains("customer") || lowered.Contains("kunde")))
            {
                meta.Customer = value;
            }
        }
    }

    /// <summary>
    /// The analysis knows the official designation of its metrics, so it is attached to the
    /// columns it produced - overriding whatever name the column had before.
    /// </summary>
    private async Task NameMetrics(string bundleId, IReadOnlyList<JobAnalysisMetric> metricInfo)
    {
        var bundle = await measurements.GetMeasurementBundle(bundleId);
        if (bundle is null)
        {
            return;
        }

        var changed = false;
        for (var index = 0; index < bundle.Metrics.Count; index++)
        {
            var metric = bundle.Metrics[index];
            var info = metricInfo.FirstOrDefault(candidate => candidate.Id == metric.MetricId);
            // A column whose names already include the label is left alone, so the bundle is
            // rewritten only when something actually changes.
            if (info is null || metric.Names.Values.Contains(info.Label))
            {
                continue;
            }

            // All existing names of the column are replaced by this single en-US entry.
            bundle.Metrics[index] = metric with
            {
                Names = new Dictionary<string, string> { ["en-US"] = info.Label },
                Unit = info.Unit ?? metric.Unit,
                Category = "job",
            };
            changed = true;
        }

        if (changed)
        {
            await measurements.UpdateMeasurementBundle(bundle);
        }
    }

    private static async IAsyncEnumerable<MeasurementComponentMetaTuple> Single(MeasurementComponentMetaTuple tuple)
    {
        yield return tuple;
        // This await only makes the method a valid async iterator; the sequence yields exactly one
        // tuple.
        await Task.CompletedTask;
    }
}
