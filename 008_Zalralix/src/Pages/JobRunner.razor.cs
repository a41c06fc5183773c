/*
 * Drives a job window through Setup, Run and Summary. The static openers create the window for a
 * job or a template, and OnInitializedAsync loads schemas and then either enters Setup or loads
 * the job. Setup picks a template and fills header values from prefill, defaults or today's date;
 * StartJob then creates the job, marks it in progress and enters it. EnterJob builds the step list
 * from the template snapshot, loads part images, references and readings, evaluates them and
 * selects the first open step. Hub, job and library events subscribed at start keep the window
 * current and are unsubscribed in Dispose, which also drops this window's OpenWindows entry and
 * releases HubReceiver.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Threading.Tasks;
using CorUI;
using CorUI.Services;
using CorUI.Services.Alert;
using CorUI.Services.Window;
using static Zalralix.Components.Jobs.IssueList;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using Zalralix.Services;
using Zalralix.Services.Jobs;
using Jalsavo.DataVault.Entities.Business.Jobs;
using Jalsavo.DataVault.Entities.Business.Schemas;
using Schema;

namespace Zalralix.Pages;

/* Runs one job in three stages: Setup names the job and reads its header fields, Run steps through the job's positions and
   collects their readings, Report shows the evaluated result. */
public partial class JobRunner : ZalralixWindow, IDisposable
{
    // Any opener of the same job reuses its open window.
    public static async Task OpenFor(string jobId)
    {
        // OpenWindows maps a job id to a delegate registered by the window serving that job.
        // Calling it asks the window service to show that window instead of opening a second one.
        if (OpenWindows.TryGetValue(jobId, out var existing))
        {
            await existing();
            return;
        }
        // Only JobId is set here; OnInitializedAsync loads the job itself.
        await CorWindow.Open<JobRunner>(runner => runner.JobId = jobId);
    }

    /// <summary>
    /// A template id that matches no loaded template leaves Setup without a choice, unless exactly
    /// one template exists.
    /// </summary>
    public static Task OpenSetup(string templateId, Dictionary<string, string> prefill = null, string name = null) =>
        CorWindow.Open<JobRunner>(runner => { runner.TemplateId = templateId; runner.Prefill = prefill; runner.PrefillName = name; });

    [Parameter] public string JobId { get; set; }
    [Parameter] public string TemplateId { get; set; }
    [Parameter] public Dictionary<string, string> Prefill { get; set; }
    [Parameter] public string PrefillName { get; set; }

    [Inject] private IJobService JobService { get; set; }
    [Inject] private JobRecorder Recorder { get; set; }
    [Inject] private IJobExportService Export { get; set; }
    [Inject] private IJobImageAnalysisService Analysis { get; set; }
    [Inject] private IPartService PartService { get; set; }
    [Inject] private IMeasurementService MeasurementService { get; set; }
    [Inject] private IComparisonService ComparisonService { get; set; }
    [Inject] private ISchemaService SchemaService { get; set; }
    [Inject] private IElementsHubService ElementsHub { get; set; }
    [Inject] private IUserAccountService Accounts { get; set; }
    [Inject] private IFilePickerService FilePicker { get; set; }
    [Inject] private IAlertService AlertService { get; set; }
    [Inject] private IExternalLinkService Links { get; set; }
    [Inject] private IWindowContext WindowContext { get; set; }
    [Inject] private IWindowService WindowService { get; set; }
    [Inject] private IJSRuntime Js { get; set; }
    /// <summary>
    /// A new JobText wrapping the localizer is built on every access.
    /// </summary>
    private JobText Text => new(L);

    private ElementReference _root;
    private Stage _stage = Stage.Setup;
    private bool _busy;
    private bool _triggering;

    // Setup
    private string _setupTemplateId;
    private string _targetBundleId;

    // Run
    private Job _job;
    private int _current;
    private string _answerDraft;
    private string _selectedDeviceId;
    private bool _showExisting;
    private string _flashId;
    private JobImageAnalysisResult _lastAnalysis;
    private string _lastAnalysisNode;
    private string _reportHtml;
    private string _registeredJobId;

    // The part rows whose part has an image to show.
    private IEnumerable<JobNode> SummaryGroups => (_job?.TemplateSnapshot?.Nodes ?? [])
        .Where(node => node.Kind == JobNodeKind.Group && node.PartId is not null && _partImages.ContainsKey(node.PartId));

    private JobTemplate SetupTemplate => _templates.FirstOrDefault(template => template.Identifier == _setupTemplateId);

    /// <summary>
    /// Null whenever _current is out of range, for example 0 with an empty step list.
    /// </summary>
    private StepView Current => _current < 0 || _current >= _steps.Count ? null : _steps[_current];

    /// <summary>
    /// With no job the lifted comparison is false. Otherwise every status ordered at or before
    /// InProgress counts as running.
    /// </summary>
    private bool IsRunning => _job?.Status <= JobStatus.InProgress;

    private int DoneCount => _steps.Count(step => IsComplete(step.Node));

    /// <summary>
    /// Integer division rounds down: 2 of 3 steps done gives 66.
    /// </summary>
    private int ProgressPercent => _steps.Count == 0 ? 0 : DoneCount * 100 / _steps.Count;

    /// <summary>
    /// An empty step list never counts as complete.
    /// </summary>
    private bool IsAllComplete => _steps.Count > 0 && _steps.All(step => IsComplete(step.Node));

    protected override async Task OnInitializedAsync()
    {
        Title = L["Run job"].Value;
        // Each handler added here is removed in Dispose; leaving any out would keep the services
        // referencing a closed window.
        ElementsHub.MeasurementReceived += OnHubMeasurement;
        ElementsHub.ConnectedDevicesChanged += OnHubDevicesChanged;
        JobService.JobChanged += OnJobChanged;
        JobService.OnTemplatesChanged += OnLibraryChanged;
        PartService.OnPartsChanged += OnLibraryChanged;

        try
        {
            // Schemas are loaded before entering a job or Setup.
            _schemas.AddRange(await SchemaService.GetAllSchemas());
            // Completed jobs open straight to the summary. An unknown or missing id falls back to
            // Setup.
            if (!string.IsNullOrEmpty(JobId) && await JobService.GetJob(JobId) is { } job)
                await EnterJob(job, job.Status is JobStatus.Completed ? Stage.Summary : Stage.Run);
            else
                await EnterSetup();
        }
            catch(Exception e)
        {
            // Any load failure is logged and shown as a toast. _loading is cleared in finally
            // either way.
            RLog.Error(e, "Job window could not load");
            ShowToast(e.Message, "error");
        }
        finally
        {
            _loading = false;
        }
    }

    public void Dispose()
    {
        ElementsHub.MeasurementReceived -= OnHubMeasurement;
        ElementsHub.ConnectedDevicesChanged -= OnHubDevicesChanged;
        JobService.JobChanged -= OnJobChanged;
        JobService.OnTemplatesChanged -= OnLibraryChanged;
        PartService.OnPartsChanged -= OnLibraryChanged;
        // Only the job this window registered is removed, so other windows' entries stay.
        if (_registeredJobId is not null) OpenWindows.TryRemove(_registeredJobId, out _);
        HubReceiver.Release(this);
    }

    // Reopening a job this window serves must reach this window: CorWindow.Open stacks a second one under the same job.
    private void Register(string jobId)
    {
        // Re-entering the same job keeps the existing entry.
        if (_registeredJobId == jobId) return;
        _registeredJobId = jobId;
        // The delegate shows this window only when its context is available and the window service
        // supports visibility control; otherwise it just completes.
        OpenWindows[jobId] = () => WindowContext.IsAvailable && WindowService is IWindowVisibilityController visibility
            ? visibility.ShowWindow(WindowContext.Config.Id)
            : Task.CompletedTask;
    }

    private async Task EnterSetup()
    {
        _stage = Stage.Setup;
        _templates = (await JobService.GetTemplates()).OrderBy(template => template.Name).ToList();
        // Bundles without an identifier are dropped, since the chosen bundle id becomes the job's
        // target.
        _bundles = (await MeasurementService.GetMeasurementBundles()).Where(bundle => bundle.Identifier is not null)
            .OrderBy(bundle => bundle.Name).ToList();
        // Without a signed-in user, the operating system's user name is used.
        _operator = Accounts.CurrentUser?.DisplayName ?? Environment.UserName;
        _jobName = PrefillName ?? "";
        // A requested TemplateId wins if it exists. Otherwise a single template is chosen
        // automatically, and with several nothing is preselected.
        if (TemplateId is not null && _templates.Any(template => template.Identifier == TemplateId))
            await ChooseTemplate(_templates.First(template => template.Identifier == TemplateId));
        else if (_templates.Count == 1)
            await ChooseTemplate(_templates[0]);
    }

    private async Task ChooseTemplate(JobTemplate template)
    {
        _setupTemplateId = template.Identifier;
        _setupIssues = await SetupIssues(template);
        // Cleared so that values from a previously chosen template do not carry over.
        _header.Clear();
        foreach (var definition in template.HeaderFields)
        {
            // A prefilled value takes precedence; fields absent from Prefill fall back to the
            // definition's default.
            var value = Prefill?.GetValueOrDefault(definition.FieldId) ?? definition.DefaultValue;
            // A blank date field gets today's date in yyyy-MM-dd form with invariant digits.
            if (definition.Kind == JobFieldKind.Date && string.IsNullOrWhiteSpace(value))
                value = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Blank values are not stored, so HeaderValue reports them as "".
            if (!string.IsNullOrWhiteSpace(value)) _header[definition.FieldId] = value;
        }
        Title = template.Name;
    }

    private string HeaderValue(JobFieldDefinition field) => _header.GetValueOrDefault(field.FieldId) ?? "";

    private bool IsMissing(JobFieldDefinition field)
    {
        // A required field is missing when blank after trimming. A number field with text that
        // ParseNumber rejects is missing even when optional, while a blank optional number passes.
        var value = HeaderValue(field).Trim();
        if (field.Required && value.Length == 0) return true;
        return field.Kind == JobFieldKind.Number && value.Length > 0 && ParseNumber(value) is null;
    }

    /// <summary>
    /// The template name followed by the local time to the minute.
    /// </summary>
    private string DefaultJobName => SetupTemplate is null ? "" : $"{SetupTemplate.Name} {DateTime.Now:yyyy-MM-dd HH:mm}";

    private bool CanStart => SetupTemplate is not null && _setupIssues.Count == 0
                             && SetupTemplate.HeaderFields.All(definition => !IsMissing(definition));

    private async Task StartJob()
    {
        // _busy blocks a second start while the first is still being created.
        if (!CanStart || _busy) return;
        _busy = true;
        try
        {
            var name = string.IsNullOrWhiteSpace(_jobName) ? DefaultJobName : _jobName.Trim();
            var values = _header.ToDictionary(pair => pair.Key, pair => Normalise(pair));
            var created = await JobService.CreateJobFromTemplate(_setupTemplateId, name, _targetBundleId, values, _operator);
            // If ChangeJob returns null, the created job is used as returned, without the
            // InProgress status and start time applied here.
            var job = await JobService.ChangeJob(created.Identifier, changed =>
            {
                changed.Status = JobStatus.InProgress;
                changed.StartedAt = DateTime.Now;
                return Task.CompletedTask;
            }) ?? created;
            // JobId is kept in line with the job now running in this window.
            JobId = job.Identifier;
            await EnterJob(job, Stage.Run);
        }
            catch(Exception e)
        {
            // Failures surface as an alert and leave the window in Setup; _busy is reset in
            // finally.
            await AlertService.ShowError(L["Not possible"], e.Message);
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task EnterJob(Job job, Stage stage)
    {
        _job = job;
        Title = job.Name;
        Register(job.Identifier);
        // Steps are built first and rebuilt inside LoadPartImages once parts are known, so point
        // lookups can resolve.
        BuildSteps();
        await LoadPartImages();
        await LoadReferences();
        await LoadNewReadings();
        // Evaluation runs only after references and readings are loaded, since the evaluator reads
        // both.
        Evaluate();
        var firstOpen = _steps.FindIndex(step => !IsComplete(step.Node));
        // Selects the first incomplete step. When all are done it selects the last; for example, 5
        // finished steps give index 4. With no steps it is 0, which Current maps to null.
        _current = firstOpen >= 0 ? firstOpen : Math.Max(0, _steps.Count - 1);
        _stage = stage;
        // In Run this window claims HubReceiver so hub measurements reach it. Other stages load
        // formats in the background without awaiting them.
        if (stage == Stage.Run) HubReceiver.Claim(this);
        else _ = InvokeAsync(LoadFormats);
    }

    // The part-row groups are the operator's findings; each carries the measure order of its design position.
    private void BuildSteps()
    {
        // A non-group node becomes one step with no group or point. A group's non-instruction
        // children each become a step whose index counts only those children: for children
        // [Instruction, A, B], A gets 0 and B gets 1.
        _steps = [];
        foreach (var step in _job?.TemplateSnapshot?.Nodes ?? [])
        {
            if (step.Kind != JobNodeKind.Group)
            {
                _steps.Add(new StepView(step, null, null, 0, Text.NodeName(step)));
                continue;
            }
            // A null PartId looks up "", so the part stays null when it is unknown or not loaded.
            _partsById.TryGetValue(step.PartId ?? "", out var part);
            foreach (var (position, index) in step.Children.Where(child => child.Kind != JobNodeKind.Instruction)
                .Select((position, index) => (position, index)))
            {
                // The point is null when the part is missing or has no point with that PointId.
                var point = part?.Points.FirstOrDefault(candidate => candidate.PointId == position.PartPointId);
                _steps.Add(new StepView(position, step, point, index, Text.NodeName(position, point, index)));
            }
        }
    }

    // Each part row's part, from the job's snapshots or the part library, and its image.
    private async Task LoadPartImages()
    {
        foreach (var group in (_job?.TemplateSnapshot?.Nodes ?? []).Where(node => node.Kind == JobNodeKind.Group && node.PartId is not null))
        {
            // Parts already cached are skipped, so entering the job again does not reload them or
            // their images.
            if (_partsById.ContainsKey(group.PartId)) continue;
            // The job's own part snapshot is preferred over the current library part.
            var part = _job.PartSnapshots.FirstOrDefault(candidate => candidate.Identifier == group.PartId)
                       ?? await PartService.GetPart(group.PartId);
            if (part is null) continue;
            _partsById[group.PartId] = part;
            if (part.ImageFileId is null) continue;
            var bytes = await MeasurementService.LoadFile(part.ImageFileId);
            // An empty file yields no image, so that group is left out of SummaryGroups.
            if (bytes.Length > 0) _partImages[group.PartId] = ImageMime.DataUri(bytes);
        }
        BuildSteps();
    }

    private async Task LoadReferences()
    {
        // Without a snapshot, an empty named template is passed so ReferenceIds still gets an
        // object.
        foreach (var id in JobTemplateTransfer.ReferenceIds(_job?.TemplateSnapshot ?? new JobTemplate { Name = "" }))
            if (!_references.ContainsKey(id)) _references[id] = await ComparisonService.GetReference(id);
    }

    private async Task LoadNewReadings()
    {
        // A job without a result bundle has no readings to load.
        if (_job?.ResultBundleId is null) return;
        var added = false;
        // Measurement ids from all results are deduplicated and already cached ones are skipped.
        // ToList fixes the set before the loop adds to _readings.
        foreach (var measurementId in _job.Results.SelectMany(result => result.MeasurementIds).Distinct().Where(id => !_readings.ContainsKey(id)).ToList())
        {
            var compact = await MeasurementService.GetCompactMeasurement(_job.ResultBundleId, measurementId);
            // A measurement that cannot be found is not cached, so the next call tries it again.
            if (compact is null) continue;
            _readings[measurementId] = JobReadings.From(compact);
            added = true;
        }
        // Metrics are reloaded only when new readings arrived or none are loaded yet.
        if ((added || _tableMetrics.Count == 0) && await MeasurementService.GetMeasurementBundle(_job.ResultBundleId) is { } bundle)
            foreach (var metric in bundle.Metrics) _tableMetrics[metric.MetricId] = metric;
    }

    private void Evaluate()
    {
        // The whole evaluation is replaced; a reference that was never loaded is passed as null.
        if (_job is not null)
            _evaluation = JobEvaluator.Evaluate(_job, _readings, id => _references.GetValueOrDefault(id));
    }

    // Designs and parts changed elsewhere re-check the template chosen in Setup.
    private void OnLibraryChanged()
    {
        // Library changes matter only while a template is still being chosen.
        if (_stage != Stage.Setup) return;
        _ = InvokeAsync(async () =>
        {
            var chosen = _setupTemplateId;
            _templates = (await JobService.GetTemplates()).OrderBy(template => template.Name).ToList();
            // A chosen template is re-validated. If it no longer exists, the selection is cleared
            // so CanStart turns false.
            if (SetupTemplate is { } template) _setupIssues = await SetupIssues(template);
            else if (chosen is not null) _setupTemplateId = null;
            StateHasChanged();
        });
    }

    // The design's blocking problems, phrased for the operator.
    private async Task<List<Issue>> SetupIssues(JobTemplate template) =>
        (await JobTemplateValidator.Create(L, PartService, Analysis))
            .Blocking(template).Select(issue => issue.Text).Distinct().Select(text => new Issue(text, true)).ToList();

    // A design that cannot start opens in its own editor.
    private Task EditSetupTemplate() => _setupTemplateId is null ? Task.CompletedTask : TemplateDesigner.OpenFor(_setupTemplateId);

    private static Task OpenJobMode() => CorWindow.Open<JobMode>();

    // A change to this job, from any writer, reloads it and its new readings.
    private void OnJobChanged(string jobId)
    {
        // Events for other jobs are ignored, as are all events before a job is loaded.
        if (jobId != _job?.Identifier) return;
        _ = InvokeAsync(async () =>
        {
            // If the job can no longer be read, the window keeps its current state.
            if (await JobService.GetJob(jobId) is not { } job) return;
            _job = job;
            // Only readings not already cached are fetched before re-evaluating.
            await LoadNewReadings();
            Evaluate();
            StateHasChanged();
        });
    }
}
