/*
 * Handles three job intents: starting a job from a template, opening a job's window, and recording
 * outside numeric values into a step of a running job. Each handler's CheckAsync returns met or
 * unmet prerequisites. Its RunAsync then looks the template or job up again and writes its results
 * into context.Output. Starting a job checks the template for blocking issues, then checks the
 * given header values against the template's header fields. When values are missing or invalid and
 * a window is shown, the setup window opens instead of a job being created.
 */
using System.ComponentModel;
using System.Globalization;
using Microsoft.Extensions.Localization;
using Zalralix.Pages;
using Zalralix.Services.Jobs;
using Jalsavo.DataVault.Entities.Business.Jobs;

namespace Zalralix.Services.Intents.Jobs;

/// <summary>
/// RunAsync assumes CheckAsync passed: it uses the fetched template without a null check.
/// </summary>
public sealed class StartJobHandler(
    IJobService jobs,
    JobIntentConsent consent,
    IUserAccountService accounts,
    IPartService parts,
    IJobImageAnalysisService analysis,
    IStringLocalizer<Global> localizer) : IntentHandler<StartJob>
{
    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(StartJob intent, IntentContext context)
    {
        // Only Onboard and DeepLink origins get localized messages. Other origins get plain
        // English that names list_job_templates to look the template up.
        var person = context.Origin is IntentOrigin.Onboard or IntentOrigin.DeepLink;
        var template = await JobLookup.Template(jobs, intent.Template);
        if (template is null)
            return [Prerequisite.Unmet("template", person
                ? localizer["There is no job template \"{0}\". It may have been renamed or deleted.", intent.Template]
                : $"There is no job template '{intent.Template}' (list_job_templates).")];

        // Issues are deduplicated by text, so an issue reported twice appears once in the
        // space-joined message.
        var blockers = (await JobTemplateValidator.Create(localizer, parts, analysis)).Blocking(template)
            .Select(issue => issue.Text).Distinct().ToList();
        if (blockers.Count > 0)
            return [Prerequisite.Unmet("template", person
                ? $"{localizer["The template \"{0}\" has to be fixed before a job can start.", template.Name]} {string.Join(" ", blockers)}"
                : $"The template '{template.Name}' has to be fixed first: {string.Join(" ", blockers)}")];

        // Unknown or ill-typed keys fail unless the job window is shown to a person, who can fix them there;
        // missing required fields wait for the window whenever one is shown.
        var invalid = HeaderProblems(template, intent.Header);
        // For example, a Voice request with ShowWindow set still fails on a mistyped key, because
        // no person sees the window.
        if (invalid.Count > 0 && (!person || !intent.ShowWindow))
            return [Prerequisite.Unmet("header", string.Join(" ", invalid))];

        // Defaults count as supplied here, so a required field with a default never appears in
        // this list.
        var resolvable = MissingRequired(template, intent.Header);
        if (resolvable.Count > 0 && !intent.ShowWindow)
            return [Prerequisite.Unmet("header", $"Required header fields are missing: {string.Join(", ", resolvable)}.")];

        return [Prerequisite.Met("template")];
    }

    protected override async Task RunAsync(StartJob intent, IntentContext context)
    {
        // The template is fetched again rather than carried over from CheckAsync.
        var template = await JobLookup.Template(jobs, intent.Template);
        // Only values that fit their field survive Resolve. These pre-fill the setup window when
        // one opens.
        var header = Resolve(template, intent.Header);

        // Both checks run on the raw header. Reaching this branch with problems means CheckAsync
        // let them through, so ShowWindow is set.
        if (MissingRequired(template, intent.Header).Count > 0 || HeaderProblems(template, intent.Header).Count > 0)
        {
            // The window asks for everything still needed at once; the job starts there.
            context.Step($"open the start form of '{template.Name}' for the missing header fields");
            await JobRunner.OpenSetup(template.Identifier, header, intent.Name);
            context.Output["pending"] =
                "The job window asks for the missing header fields; the job starts there.";
            return;
        }

        // Without a name, the job is named after the template plus local time as year-month-day
        // hour:minute.
        var name = string.IsNullOrWhiteSpace(intent.Name)
            ? $"{template.Name} {DateTime.Now:yyyy-MM-dd HH:mm}"
            : intent.Name.Trim();
        context.Step($"start job '{name}' from '{template.Name}'");
        // The author falls back to the operating-system user name when no account is signed in.
        var job = await jobs.CreateJobFromTemplate(
            template.Identifier, name, intent.BundleId, header,
            accounts.CurrentUser?.DisplayName ?? Environment.UserName);
        // The job is created first, then marked InProgress with its start time in a separate
        // change.
        await jobs.ChangeJob(job.Identifier, changed =>
        {
            changed.Status = JobStatus.InProgress;
            changed.StartedAt = DateTime.Now;
            return Task.CompletedTask;
        });
        // Consent is granted only for Voice and Api origins, keyed on context.Start and the new
        // job id.
        if (context.Origin is IntentOrigin.Voice or IntentOrigin.Api) consent.Allow(context.Start, job.Identifier);

        context.Output["jobId"] = job.Identifier;
        context.Output["bundleId"] = job.ResultBundleId;
        context.Output["steps"] = JobLookup.Steps(template, job.PartSnapshots);
        // The job window opens only after the job has started and all outputs are set.
        if (intent.ShowWindow) await JobRunner.OpenFor(job.Identifier);
    }

    /// <summary>
    /// A key matches by field id or by label, both case-insensitive, so "batch" matches a field
    /// labelled "Batch".
    /// </summary>
    private static bool Matches(JobFieldDefinition field, string key)
        => string.Equals(key, field.FieldId, StringComparison.OrdinalIgnoreCase)
           || string.Equals(key, field.Label, StringComparison.OrdinalIgnoreCase);

    // A key that names no header field, or a value that does not fit its field's type. Checked on
    // the keys that were actually given, so a typo fails even when other fields are still missing.
    private static List<string> HeaderProblems(JobTemplate template, Dictionary<string, string>? values)
    {
        List<string> problems = [];
        // A null dictionary counts as no keys given.
        foreach (var (key, value) in values ?? [])
        {
            // If several fields share an id or label, the first one in template order is used.
            var field = template.HeaderFields.FirstOrDefault(field => Matches(field, key));
            if (field is null)
            {
                problems.Add($"'{key}' is not a header field of '{template.Name}' (fields: {string.Join(", ", template.HeaderFields.Select(candidate => candidate.Label))}).");
                continue;
            }
            // Blank values are not reported here; MissingRequired treats them as absent instead.
            if (string.IsNullOrWhiteSpace(value) || Fit(field, value.Trim()) is not null) continue;
            problems.Add(field.Kind is not JobFieldKind.Choice
                ? $"'{value}' is not a valid {field.Kind.ToString().ToLowerInvariant()} for '{field.Label}'."
                : $"'{value}' is not a choice of '{field.Label}' ({string.Join(", ", field.Choices)}).");
        }
        return problems;
    }

    // Supplied values (matched by id or label), with defaults filled in for anything left out.
    // Values that do not fit their field type are dropped rather than stored as garbage.
    private static Dictionary<string, string> Resolve(JobTemplate template, Dictionary<string, string>? values)
    {
        Dictionary<string, string> resolved = [];
        foreach (var field in template.HeaderFields)
        {
            // With no matching key, FirstOrDefault yields a default pair whose Value is null, so
            // the field's default is used. If two keys match one field, say its id and its label,
            // the first in dictionary order wins.
            var supplied = values?.FirstOrDefault(pair => Matches(field, pair.Key)).Value;
            // A blank supplied value is not null, so it blocks the default and leaves the field
            // unset.
            var value = (supplied ?? field.DefaultValue) is { } preferred && !string.IsNullOrWhiteSpace(preferred)
                ? preferred.Trim() : null;
            if (value is null) continue;
            var fitted = Fit(field, value);
            // Results are always keyed by FieldId, whichever key the caller used.
            if (fitted is not null) resolved[field.FieldId] = fitted;
        }
        return resolved;
    }

    // A text value fits the field's type, or nothing does.
    private static string? Fit(JobFieldDefinition field, string value) => field.Kind switch
    {
        JobFieldKind.Choice when field.Choices.Count > 0
            => field.Choices.FirstOrDefault(choice => string.Equals(choice.Trim(), value, StringComparison.OrdinalIgnoreCase)),
        JobFieldKind.Number
            => JobAnswers.ParseNumber(value) is not null ? value : null,
        JobFieldKind.Date
            => DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out var date)
               || DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null,
        _ => value,
    };

    /// <summary>
    /// Returns labels, not ids. A required field whose given value does not fit its type also
    /// counts as missing.
    /// </summary>
    private static List<string> MissingRequired(JobTemplate template, Dictionary<string, string>? values)
    {
        var resolved = Resolve(template, values);
        return [.. template.HeaderFields.Where(field => field.Required && !resolved.ContainsKey(field.FieldId)).Select(field => field.Label)];
    }
}

[Intent(
    "open_job",
    "Open a job",
    Access = IntentAccess.Read,
    History = IntentHistory.None)]
[Description("Opens the window of a job: running jobs continue where they stopped, finished jobs show their result.")]
public sealed record OpenJob(
    [property: Description("Job id (list_jobs).")]
    string JobId) : IIntent;

/// <summary>
/// CheckAsync defers entirely to JobLookup.JobExists. RunAsync only opens the window.
/// </summary>
public sealed class OpenJobHandler(IJobService jobs) : IntentHandler<OpenJob>
{
    protected override ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(OpenJob intent, IntentContext context)
        => JobLookup.JobExists(jobs, intent.JobId);

    protected override async Task RunAsync(OpenJob intent, IntentContext context)
    {
        context.Step($"open job {intent.JobId}");
        await JobRunner.OpenFor(intent.JobId);
    }
}

[Intent(
    "record_job_values",
    "Record values into a job step",
    Access = IntentAccess.Write,
    History = IntentHistory.None)]
[Description("Stores a reading with the given values in a step of a running job (e.g. from a robot, a script or another instrument) and returns the step's verdict.")]
public sealed record RecordJobValues(
    [property: Description("Job id.")]
    string JobId,
    [property: Description("Step id or exact step name (get_job).")]
    string Step,
    [property: Description("Numeric values by metric id.")]
    Dictionary<string, double> Values,
    [property: Description("Where the values come from, stored as the reading's comment.")]
    string? Source = null) : IIntent, IJobScopedIntent;

/// <summary>
/// RunAsync relies on CheckAsync having found both the job and a Position step, dereferencing them
/// with the null-forgiving operator.
/// </summary>
public sealed class RecordJobValuesHandler(IJobService jobs, JobRecorder recorder) : IntentHandler<RecordJobValues>
{
    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(RecordJobValues intent, IntentContext context)
    {
        var job = await jobs.GetJob(intent.JobId);
        if (job is null) return [Prerequisite.Unmet("job", $"There is no job '{intent.JobId}'.")];
        var step = JobLookup.Step(job, intent.Step);
        // Only Position steps take values; any other step kind is reported as having no measuring
        // step.
        return step is not null && step.Kind is JobNodeKind.Position
            ? [Prerequisite.Met("step")]
            : [Prerequisite.Unmet("step", $"The job has no measuring step '{intent.Step}' (get_job).")];
    }

    protected override async Task RunAsync(RecordJobValues intent, IntentContext context)
    {
        var job = await jobs.GetJob(intent.JobId);
        var step = JobLookup.Step(job!, intent.Step)!;
        context.Step($"record {intent.Values.Count} values into '{step.Name}'");
        // Without a Source, the reading is recorded with the source "External".
        var id = await recorder.AddValues(intent.JobId, step.NodeId, intent.Values, source: intent.Source ?? "External",
            cancellationToken: context.CancellationToken);

        // The job is read again because the copy fetched above was taken before the new reading
        // was stored.
        job = await jobs.GetJob(intent.JobId);
        context.Output["measurementId"] = id;
        // The step verdict is null when the job has no result for that node or the result has no
        // verdict yet.
        context.Output["stepVerdict"] = job!.Results.FirstOrDefault(result => result.NodeId == step.NodeId)?.Verdict?.ToString();
        context.Output["jobVerdict"] = job.OverallVerdict?.ToString();
    }
}
