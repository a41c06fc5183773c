using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using CorUI;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.Jobs;
using Jalsavo.DataVault.Entities.Business.Schemas;
using Jalsavo.SeltaVex;
using Jalsavo.SeltaVex.Logger;
using Zalralix.Services.Jobs;
using Schema;

namespace Zalralix.Pages;

/// <summary>
/// Guided measurement run: walks an operator through a job, one step at a time. The process
/// itself comes from the job's *snapshot*.
/// </summary>
public partial class JobRunner : ZalralixWindow
{
    /// <summary>
    /// When the job holds no result for the node yet, this returns a fresh empty result that is
    /// never added to the job, so callers always get an object and never need a null check.
    /// </summary>
    private JobNodeResult ResultOf(JobNode node) =>
        _job?.Results.FirstOrDefault(result => result.NodeId == node.NodeId) ?? new JobNodeResult { NodeId = node.NodeId };

    private bool IsComplete(JobNode node) => _evaluation.NodeComplete.GetValueOrDefault(node.NodeId);

    private JobVerdict? VerdictOf(JobNode node) => _evaluation.NodeVerdicts.GetValueOrDefault(node.NodeId);

    /// <summary>
    /// Photo steps count as measuring only when their image comes from the camera. Other photo
    /// sources are never triggered through the hub.
    /// </summary>
    private static bool IsMeasuring(JobNode node) =>
        node.Kind == JobNodeKind.Position || node.Kind == JobNodeKind.Series ||
        (node != null && node.Kind == JobNodeKind.Position && node.ImageSource == JobImageSource.Photo);

    /// <summary>
    /// A null capacity means no upper limit, so such a step is never full.
    /// </summary>
    private bool IsFull(JobNode node) => JobRecorder.Capacity(node) is { } capacity && ResultOf(node).MeasurementIds.Count >= capacity;

    /// <summary>
    /// What the step rail shows: open / started / done / skipped — and how it went (pass = pass, warn = warning, fail = fail).
    /// </summary>
    private string StepStateClass(JobNode node)
    {
        // The order matters. Skipped wins over everything. An incomplete step that already has a
        // reading or a value counts as "started" and not "open". Only complete steps show a
        // verdict.
        JobNodeResult result = ResultOf(node);
        if (result.Skipped)
            return "skipped";
        if (!IsComplete(node))
            return result.MeasurementIds.Count > 0 || result.Value != null ? "started" : "open";
        return VerdictOf(node) switch
        {
            JobVerdict.Fail => "fail",
            JobVerdict.Warning => "warn",
            JobVerdict.Pass => "pass",
            _ => "done"
        };
    }

    /// <summary>The little icon next to the number on the rail.</summary>
    private string StateIcon(JobNode node) => StepStateClass(node) switch
    {
        "fail" => "x",
        "warn" => "triangle-alert",
        "skipped" => "skip-forward",
        _ => "check"
    };

    private string StepProgressText(JobNode node)
    {
        JobNodeResult result = ResultOf(node);
        if (result.Skipped)
            return L["Skipped"];
        // "Photo missing" appears only once something has been recorded, so a required photo does
        // not mark an untouched step.
        if (node.PhotoRequired && result.PhotoFileIds.Count == 0 && (result.Value != null || result.MeasurementIds.Count > 0))
            return L["Photo missing"];
        return node.Kind switch
        {
            JobNodeKind.Position => $"{result.MeasurementIds.Count}/{Math.Max(1, node.RepeatCount)}",
            JobNodeKind.Series => node.MaxCount is { } max ? $"{result.MeasurementIds.Count}/{max}" : L["{0} (min. {1})", result.MeasurementIds.Count, node.MinCount],
            JobNodeKind.Decision => result.Value switch
            {
                "true" => L["Confirmed"],
                "yes" => L["Yes"],
                "no" => L["No"],
                null => IsComplete(node) ? L["Done"] : L["not done yet"],
                _ => AnswerText(node, result.Value)
            },
            _ => ""
        };
    }

    /// <summary>
    /// Number answers are stored in invariant form and shown in the current culture with up to five
    /// decimals and trailing zeros dropped: "1.230000" shows as "1,23" under a German culture. Text
    /// that does not parse is shown as it stands.
    /// </summary>
    private static string AnswerText(JobNode node, string value) =>
        node.Check == JobCheckKind.Number && double.TryParse(value, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double number)
            ? number.ToString("0.#####", System.Globalization.CultureInfo.CurrentCulture)
            : value ?? "";

    /// <summary>Shown next to the count: "/ 3" with a fixed count, "of at least 2" without an upper limit.</summary>
    private string SeriesTarget(JobNode node)
    {
        // MinCount 2 with MaxCount 2 gives "/ 2", and 2 with 5 gives "/ 2–5".
        if (node.MaxCount is { } max)
            return node.MinCount == max ? $"/ {max}" : $"/ {node.MinCount}–{max}";
        // A series with no upper limit and MinCount 0 shows no target at all.
        return node.MinCount > 0 ? L["of at least {0}", node.MinCount] : "";
    }

    // ------------------------------------------------------------------ run elapsed

    private string Elapsed
    {
        get
        {
            if (_job?.StartedAt is not { } started)
                return "–";
            // A running job is timed up to now, and a completed one up to CompletedAt.
            TimeSpan span = (_job.CompletedAt ?? DateTime.Now) - started;
            // 95 minutes gives "1 h 35 min". Max(0) shows a start time ahead of the clock as "0
            // min".
            return span.TotalHours >= 1 ? $"{(int)span.TotalHours} h {span.Minutes:00} min" : $"{Math.Max(0, span.Minutes)} min";
        }
    }

    // ------------------------------------------------------------------ navigation

    /// <summary>While the steps are shown, focusing the runner makes it the hub's receiver.</summary>
    private void OnFocusIn()
    {
        // Outside the run stage, focusing the runner does not claim the hub receiver.
        if (_stage == Stage.Run)
            HubReceiver.Claim(this);
    }

    private async Task MoveTo(int index)
    {
        if (_steps.Count == 0)
            return;
        // Clamping keeps Alt+arrows on the first or last step instead of running off the ends.
        _current = Math.Clamp(index, 0, _steps.Count - 1);
        // Typed values, answer drafts and the existing-readings view belong to the step being
        // left.
        _manual.Clear();
        _answerDraft = null;
        _showExisting = false;
        _stage = Stage.Run;
        StateHasChanged();
        await FocusRoot();
    }

    /// <summary>
    /// After a satisfied measurement: a moment for the eyes to take in the result, then
    /// on to the next open step — the operator never has to touch the rail.
    /// </summary>
    private async Task AdvanceIfComplete(string nodeId)
    {
        // The operator may have moved on while the reading was under way. Only the step the
        // reading belongs to advances.
        if (Current?.Node.NodeId != nodeId || !IsComplete(Current.Node))
            return;
        // series readings without an upper limit allow further readings
        if (Current.Node.Kind == JobNodeKind.Series && JobRecorder.Capacity(Current.Node) is null)
            return;
        // The 550 ms pause keeps the finished step on screen long enough to read its result.
        await Task.Delay(550);
        // The search starts after the current step, so earlier open steps are not revisited. When
        // none follows, the summary opens only if every step is complete.
        int next = _steps.FindIndex(_current + 1, step => !IsComplete(step.Node));
        if (next >= 0)
            await MoveTo(next);
        else if (IsAllComplete)
        {
            ShowToast(L["All steps done. Review and finish the job."], "success");
            await GoToSummary();
        }
    }

    // ------------------------------------------------------------------ stages + export

    private async Task GoToSummary()
    {
        _stage = Stage.Summary;
        // Clearing the report makes the summary build it anew for the current results.
        _reportHtml = null;
        StateHasChanged();
        await LoadFormats();
    }

    /// <summary>Lists the report and export formats of the export service.</summary>
    private async Task LoadFormats()
    {
        try
        {
            _formats = await Export.GetFormats();
        }
        catch (Exception exception)
        {
            // If listing fails, _formats keeps its previous value and the summary still opens.
            RLog.Warning("Job export formats could not be listed: {Message}", exception.Message);
        }
        StateHasChanged();
    }

    private void BackToSteps() => _stage = Stage.Run;

    // ------------------------------------------------------------------ keyboard interaction

    private async Task FocusRoot()
    {
        // Focusing can fail when the element is not rendered, and then the failure is ignored.
        try { await _root.FocusAsync(); } catch { }
    }

    /// <summary>Space triggers the next reading, Alt+←/→ steps through the steps.</summary>
    private async Task OnKeyDown(KeyboardEventArgs args)
    {
        if (_stage != Stage.Run || Current is null)
            return;
        switch (args.Key)
        {
            // Space triggers a reading only when the focused control does not use keys itself.
            case " " when IsMeasuring(Current.Node) && !await FocusHandlesKeys():
                await TriggerMeasurement();
                break;
            case "ArrowRight" when args.AltKey:
                await MoveTo(_current + 1);
                break;
            case "ArrowLeft" when args.AltKey:
                await MoveTo(_current - 1);
                break;
        }
    }

    /// <summary>
    /// Whether the focus is in a control that handles keys itself — then
    /// space must not trigger a reading.
    /// </summary>
    private async Task<bool> FocusHandlesKeys()
    {
        // A script error counts as "no", so space still triggers a reading.
        try { return await Js.InvokeAsync<bool>("zalralixDom.focusHandlesKeys"); }
        catch (Microsoft.JSInterop.JSException) { return false; }
    }

    /// <summary>The type the step asks for (step → group → template).</summary>
    private string DeviceClassOf(StepView step) => step.Node.DeviceClass ?? step.Group?.DeviceClass ?? _job?.TemplateSnapshot?.DeviceClass;

    /// <summary>The connected devices fitting the step — connected only, a job step polls nothing.</summary>
    private List<ElementsHubDevice> CandidateDevices(StepView step)
    {
        // With no device class on the step, group or template, every connected device fits.
        // Otherwise the classes are compared case-insensitively after normalising.
        string wanted = DeviceClassOf(step);
        return ElementsHub.ConnectedDevices
            .Where(device => wanted is null || string.Equals(TemplateDesigner.NormalizeDeviceClass(device.DeviceClass ?? ""), wanted, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>The device the step is measured with — the selected one, otherwise the first fitting one.</summary>
    private ElementsHubDevice SelectedDevice(StepView step)
    {
        List<ElementsHubDevice> candidates = CandidateDevices(step);
        // If the selected device no longer fits or is disconnected, the first fitting one is used.
        return candidates.FirstOrDefault(device => device.Identifier == _selectedDeviceId) ?? candidates.FirstOrDefault();
    }

    // ------------------------------------------------------------------ hub events

    /// <summary>
    /// A hub event arrives on a thread of its own — the re-render is handed to the renderer.
    /// </summary>
    private void OnHubDevicesChanged(object sender, EventArgs e) => InvokeAsync(StateHasChanged);

    /// <summary>Opens the hub connection wizard in a CorUI window.</summary>
    private static Task OpenHubConnect() =>
        CorWindow.Open<HubConnectWizard>((Action<HubConnectWizard>?)null, false);

    /// <summary>
    /// A reading from the hub goes to the current step, while this runner holds the receiver and
    /// the job runs; it is appended to the job's result table and linked like a triggered one.
    /// </summary>
    private void OnHubMeasurement(object? sender, ElementsHubMeasurementEventArgs args)
    {
        if (!HubReceiver.IsActive(this) || !IsRunning || Current is not { } step || _job is null)
            return;

        var jobId = _job.Identifier;
        _ = InvokeAsync(() => Record(step, () => Recorder.AddReading(jobId, step.Node.NodeId, args.Measurement)));
    }

    /// <summary>
    /// The measurement button: gets the step's device's triggers, picks what the job
    /// asks for and fires.
    /// </summary>
    private async Task TriggerMeasurement()
    {
        StepView step = Current;
        // _triggering blocks a second trigger while one is pending. A full step takes no further
        // readings.
        if (step is null || _triggering || !IsRunning || IsFull(step.Node))
            return;
        ElementsHubDevice device = SelectedDevice(step);
        if (device is null)
        {
            ShowToast(L["Connect an instrument first."], "error");
            return;
        }
        _triggering = true;
        // Claiming the receiver sends the readings that follow to this runner.
        HubReceiver.Claim(this);
        StateHasChanged();
        try
        {
            IReadOnlyList<ElementsHubMeasurementTrigger> triggers = await ElementsHub.GetMeasurementTriggers(device.Identifier);
            // When "hub.trigger" names a trigger the device does not offer, there is no fallback
            // to another trigger, and the operator gets an error.
            string wantedTrigger = step.Node.Metadata.GetValueOrDefault("hub.trigger");
            ElementsHubMeasurementTrigger trigger = wantedTrigger is not null
                ? triggers.FirstOrDefault(candidate => candidate.Identifier == wantedTrigger)
                : triggers.FirstOrDefault();
            if (trigger is null)
            {
                ShowToast(L["The instrument offers no measurement."], "error");
                return;
            }
            string profileId = step.Node.Metadata.GetValueOrDefault("hub.profile");
            if (profileId is null)
            {
                // A failure while listing profiles is swallowed, and the trigger then fires with a
                // null profile.
                try
                {
                    IReadOnlyList<ElementsHubMeasurementProfile> profiles = await ElementsHub.GetMeasurementProfiles(device.Identifier);
                    // A licensed profile is preferred. If there is none, the first one is used.
                    profileId = profiles.FirstOrDefault(profile => profile.IsLicensed)?.Identifier ?? profiles.FirstOrDefault()?.Identifier;
                }
                catch (Exception) { }
            }
            await ElementsHub.TriggerMeasurement(device.Identifier, trigger.Identifier, null, default, profileId);
        }
        catch (Exception exception)
        {
            RLog.Warning("Job measurement trigger failed: {Message}", exception.Message);
            ShowToast(L["The measurement failed: {0}", exception.Message], "error");
        }
        finally
        {
            // The flag is reset on every path, including the early return when no trigger is
            // found.
            _triggering = false;
            StateHasChanged();
        }
    }

    // ------------------------------------------------------------------ records

    /// <summary>Writes the reference — the readings themselves are loaded afterwards (→ LoadNewReadings).</summary>
    private async Task Record(StepView step, Func<Task<string>> action)
    {
        try
        {
            string measurementId = await action();
            // The job is reloaded first so that its results include the new reference before the
            // readings are loaded and evaluated.
            if (await JobService.GetJob(_job.Identifier) is { } reloaded)
                _job = reloaded;
            await LoadNewReadings();
            Evaluate();
            _flashId = measurementId;
            StateHasChanged();
            // A null id skips the limit check.
            if (measurementId is not null && ReadingVerdict(step, measurementId) == JobVerdict.Fail)
                ShowToast(L["The reading is outside the limits."], "error");
            await AdvanceIfComplete(step.Node.NodeId);
        }
        catch (Exception exception)
        {
            ShowToast(exception.Message, "error");
        }
    }

    // ------------------------------------------------------------------ eigene Messwerte

    /// <summary>The metrics to enter — step catalogue, otherwise the schema of the device.</summary>
    private List<JobAnalysisMetric> ManualMetrics(StepView step)
    {
        // The step catalogue governs the automatic analysis as well —
        // the manual entry shows the same metrics (otherwise it would "know" others).
        List<string> ids = step.Node.MetricIds.Count > 0 ? step.Node.MetricIds
            : step.Group?.MetricIds.Count > 0 ? step.Group.MetricIds
            : RuleMetricIds(step).ToList();
        if (ids.Count == 0 && SchemaOf(step) is { } schema)
        {
            // If nothing else names the metrics, the first six numeric metrics of the schema are
            // offered.
            ids = (schema.Metrics ?? new List<Metric>())
                .Where(metric => metric.DataType == DataTypes.Decimal || metric.DataType == DataTypes.Integer)
                .Take(6).Select(metric => metric.MetricId).ToList();
        }
        // "$value" is excluded and duplicates are dropped, because metrics can appear in the node,
        // the group and the template rules alike.
        return ids.Where(id => id != "$value").Distinct().Select(id => new JobAnalysisMetric(id, MetricName(id), MetricUnit(id))).ToList();
    }

    private IEnumerable<string> RuleMetricIds(StepView step) =>
        step.Node.Rules.Concat(step.Group?.Rules ?? new List<AcceptanceRule>()).Concat(_job?.TemplateSnapshot?.Rules ?? new List<AcceptanceRule>())
            .Select(rule => rule.MetricId).Where(id => !string.IsNullOrEmpty(id));

    /// <summary>The schema of the step (step → group → template).</summary>
    private DeviceSchema SchemaOf(StepView step)
    {
        string schemaId = step.Node.DeviceSchemaId ?? step.Group?.DeviceSchemaId ?? _job?.TemplateSnapshot?.DeviceSchemaId;
        return schemaId is null ? null : _schemas.FirstOrDefault(schema => schema.Identifier == schemaId);
    }

    /// <summary>
    /// Schema metrics win over table metrics with the same id.
    /// </summary>
    private Schema.Metric MetricOf(string metricId) => metricId is null ? null :
        _schemas.SelectMany(schema => schema.Metrics ?? new List<Schema.Metric>()).FirstOrDefault(metric => metric.MetricId == metricId)
            ?? _tableMetrics.GetValueOrDefault(metricId);

    /// <summary>The result values of the node — the image analysis when there is one, otherwise the reading catalogue.</summary>
    private IEnumerable<(string Name, string Value, string Unit)> AnalysisValues(StepView step)
    {
        // An analysis is used only when it belongs to this step. Otherwise another step's result
        // would be shown.
        if (_lastAnalysis is { } analysis && _lastAnalysisNode == step.Node.NodeId)
        {
            return analysis.Metrics.Select(metric => (
                metric.Label,
                analysis.Values.TryGetValue(metric.Id, out double value)
                    ? JobText.Number(value)
                    : analysis.Texts.GetValueOrDefault(metric.Id) ?? "–",
                metric.Unit));
        }
        // Otherwise the latest reading — only those of this step (delta against _readings)
        string latest = ResultOf(step.Node).MeasurementIds.LastOrDefault(_readings.ContainsKey);
        if (latest is not null)
        {
            return _readings[latest].Values.Select(pair => (
                MetricName(pair.Key), JobText.Number(pair.Value), MetricUnit(pair.Key)));
        }
        return Array.Empty<(string, string, string)>();
    }

    private string MetricName(string metricId)
    {
        if (metricId == "$value")
            return L["Entered value"];
        return MetricOf(metricId) is { } metric
            ? MetricDisplayNames.DisplayName(metric)
            : (_lastAnalysis?.Metrics.FirstOrDefault(candidate => candidate.Id == metricId)?.Label
                ?? (metricId.StartsWith("lab.") ? metricId[4..] : metricId));
    }

    private string MetricUnit(string metricId) => MetricOf(metricId)?.Unit;

    // ------------------------------------------------------------------ manual entry

    /// <summary>Enters the typed values as a manual measurement (reference).</summary>
    private async Task AddManualReading()
    {
        StepView step = Current;
        if (step is null || _job is null)
            return;
        Dictionary<string, double> values = new();
        foreach (JobAnalysisMetric metric in ManualMetrics(step))
        {
            string text = _manual.GetValueOrDefault(metric.Id);
            if (string.IsNullOrWhiteSpace(text))
                continue;
            // One unparseable value aborts the whole entry. Nothing is recorded partially.
            if (ParseNumber(text) is not { } number)
            {
                ShowToast(L["\"{0}\" is not a number.", text], "error");
                return;
            }
            values[metric.Id] = number;
        }
        if (values.Count == 0)
        {
            ShowToast(L["Type in at least one value."], "info");
            return;
        }
        // The inputs are cleared before recording, so they are gone even if recording fails.
        _manual.Clear();
        await Record(step, async () => await Recorder.AddValues(
            _job.Identifier, step.Node.NodeId, values,
            null, ManualMetrics(step), L["Manual entry"]));
    }
}
