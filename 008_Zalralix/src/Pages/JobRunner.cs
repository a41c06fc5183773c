/*
 * These are the result-stage helpers of the job runner window. They pick a metric and a limit band
 * for a step's chart, and map verdicts to CSS classes, icons and status labels. They list the
 * failing rules of a step and run the finish, abort, reopen, start-again and close actions through
 * the recorder. They also build the HTML report, export the job to a file and show short-lived
 * toasts. All of them share `_job`, `_steps`, `_readings`, `_busy` and `_toasts`, and each
 * lifecycle action keeps the current `_job` when the recorder returns null.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Zalralix.Services;
using Zalralix.Services.Jobs;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Jobs;
using Jalsavo.SeltaVex.Logger;
using System.Collections;
using System.Globalization;
using System.Text.Json;
using CorUI;
using CorUI.Services.Alert;
using CorUI.Services.Window;
using Zalralix.Helpers;

namespace Zalralix.Pages;

/// <summary>
/// Handbuch / Runner. Three stages in one window:
/// <b>Setup</b>, <b>Durchführung</b> (the step sequence that records into the running job)
/// and <b>Ergebnis</b> (evaluation, report, export).
/// </summary>
public partial class JobRunner : ZalralixWindow, IDisposable
{
    private ChartData? ChartOf(StepView step)
    {
        // Prefers the first rule with an Each or Mean statistic and a metric, and falls back to
        // any rule that names a metric.
        var rule = step.Node.Rules.FirstOrDefault(candidate => candidate.Statistic is RuleStatistic.Each or RuleStatistic.Mean && !string.IsNullOrEmpty(candidate.MetricId))
                   ?? step.Node.Rules.FirstOrDefault(candidate => !string.IsNullOrEmpty(candidate.MetricId));
        // Fallback order is the chosen rule's metric, then the node's first metric id, then the
        // first key found in any reading's values.
        var metricId = rule?.MetricId ?? step.Node.MetricIds.FirstOrDefault()
                       ?? ReadingValuesOf(step).SelectMany(values => values.Keys).FirstOrDefault();
        if (metricId is null) return null;
        // Readings that lack the metric are skipped, so the chart can show fewer points than the
        // step has readings.
        var values = ReadingValuesOf(step).Where(values => values.ContainsKey(metricId)).Select(values => values[metricId]).ToList();
        if (values.Count == 0) return null;
        double? lower = null, upper = null;
        // Combines all rules on this metric into the tightest band. The highest lower bound of the
        // Each/Min rules and the lowest upper bound of the Each/Max rules win, and the evaluated
        // outcome's bound is used when present, otherwise the rule's own. Example: Each lower 2
        // and Min lower 3 give 3; Each upper 10 and Max upper 8 give 8.
        foreach (var candidate in step.Node.Rules.Where(candidate => candidate.MetricId == metricId))
        {
            var outcome = Outcome(candidate, step.Node.NodeId);
            if (candidate.Statistic is RuleStatistic.Each or RuleStatistic.Min && (outcome?.Lower ?? candidate.Lower) is { } lowerValue)
                lower = lower is null ? lowerValue : Math.Max(lower.Value, lowerValue);
            if (candidate.Statistic is RuleStatistic.Each or RuleStatistic.Max && (outcome?.Upper ?? candidate.Upper) is { } upperValue)
                upper = upper is null ? upperValue : Math.Min(upper.Value, upperValue);
        }
        return new ChartData(MetricName(metricId), values, lower, upper);
    }

    /// <summary>
    /// A null or unknown verdict yields an empty class, so no colour is applied.
    /// </summary>
    private static string VerdictClass(JobVerdict? verdict) => verdict switch
    {
        JobVerdict.Pass => "pass",
        JobVerdict.Warning => "warn",
        JobVerdict.Fail => "fail",
        _ => "",
    };

    private string HeroIcon => _job?.OverallVerdict switch
    {
        JobVerdict.Pass => "circle-check",
        JobVerdict.Warning => "triangle-alert",
        JobVerdict.Fail => "circle-x",
        _ => "clipboard-check",
    };

    /// <summary>
    /// The "g" format follows the current culture, and a missing completion time leaves the
    /// placeholder empty.
    /// </summary>
    private string StatusLabel => _job?.Status switch
    {
        JobStatus.Completed => L["Completed {0}", _job.CompletedAt?.ToString("g") ?? ""],
        JobStatus.Aborted => L["Aborted"],
        _ => L["In progress – not finished yet"],
    };

    /// <summary>Job name, template name and the first three header values, separated by a dot.</summary>
    private string HeroSubtitle => BuildHeroSubtitle();

    private string BuildHeroSubtitle()
    {
        if (_job is null) return "";
        var parts = new List<string> { _job.Name };
        var template = _job.TemplateSnapshot?.Name;
        // The template name is added only if the job name does not already contain it, ignoring
        // case. A job called "Pump A inspection" with template "Inspection" shows the name once.
        if (template is not null && !_job.Name.Contains(template, StringComparison.OrdinalIgnoreCase)) parts.Add(template);
        // Values follow the template's field order, and missing or empty ones are dropped before
        // Take(3), so up to three non-empty values appear.
        parts.AddRange((_job.TemplateSnapshot?.HeaderFields ?? [])
            .Select(definition => _job.HeaderValues.GetValueOrDefault(definition.FieldId))
            .OfType<string>().Where(value => value.Length > 0)
            .Take(3));
        return string.Join(" · ", parts);
    }

    // ── Evaluation display ───────────────────────────────────────────────────────

    /// <summary>Failing rules of a step: its own plus the inherited single-unit ones, the latter with the observed value.</summary>
    private IEnumerable<string> FailedRules(StepView step) =>
        StepRules(step).Where(rule => rule.Outcome.Verdict is JobVerdict.Fail)
            .Select(rule => RuleName(rule.Rule))
            .Concat(InheritedFailures(step))
            .Concat(step.Node is { Kind: JobNodeKind.Decision } && VerdictOf(step.Node) == JobVerdict.Fail && step.Node.Rules.Count == 0
                ? new[] { L["Answer: {0}", StepProgressText(step.Node)].Value }
                : Array.Empty<string>());

    private IEnumerable<string> InheritedFailures(StepView step)
    {
        // Only steps inside a group inherit rules.
        if (step.Group is null) yield break;
        // Measurement ids with no loaded reading are silently left out of the evaluation.
        var readings = ResultOf(step.Node).MeasurementIds.Where(_readings.ContainsKey).Select(id => _readings[id]).ToList();
        // Only per-unit (Each) group rules are re-evaluated against this step's own readings,
        // while aggregate group rules are not.
        foreach (var rule in step.Group.Rules.Where(rule => rule.Statistic == RuleStatistic.Each))
        {
            var outcome = JobEvaluator.EvaluateRule(rule, step.Node.NodeId, readings, id => _references.GetValueOrDefault(id), _job?.HeaderValues);
            // The observed value is appended so the list shows why the rule failed.
            if (outcome.Verdict == JobVerdict.Fail) yield return RuleName(rule) + ": " + JobText.Number(outcome.Value);
        }
    }

    // ── Lifecycle actions ────────────────────────────────────────────────────────

    private async Task FinishJob()
    {
        if (_job is null) return;
        // Confirmation is asked only while steps remain open, and the count shown is `_steps.Count
        // - DoneCount`.
        if (!IsAllComplete &&
            !await AlertService.ShowConfirm(L["Finish with open steps?"],
                L.Plural(_steps.Count - DoneCount, "{0} step is not done. The job is judged on what was recorded.",
                    "{0} steps are not done. The job is judged on what was recorded."),
                new AlertConfirmOptions { ConfirmButton = L["Finish job"], CancelButton = L["Cancel"] }))
        {
            return;
        }
        _busy = true;
        try
        {
            // Evaluate runs after completion so the verdict in the toast reflects the completed
            // job.
            _job = await Recorder.Complete(_job.Identifier) ?? _job;
            Evaluate();
            ShowToast(L["Job finished: {0}", Text.VerdictLabel(_job.OverallVerdict)], "success");
        }
        finally { _busy = false; }
    }

    private async Task AbortJob()
    {
        if (_job is null) return;
        if (!await AlertService.ShowConfirm(L["Abort job?"], L["The job stops here; what was recorded stays. It can be reopened later."],
                new AlertConfirmOptions { ConfirmButton = L["Abort job"], CancelButton = L["Keep working"], Style = AlertStyle.Warning }))
        {
            return;
        }
        // After an abort the window jumps straight to the summary stage without re-evaluating.
        _job = await Recorder.Abort(_job.Identifier) ?? _job;
        _stage = Stage.Summary;
    }

    private async Task ReopenJob()
    {
        if (_job is null) return;
        _job = await Recorder.Reopen(_job.Identifier) ?? _job;
        // Moves to the first incomplete step. When all are complete, FindIndex returns -1 and
        // Math.Max turns it into 0.
        await MoveTo(Math.Max(0, _steps.FindIndex(step => !IsComplete(step.Node))));
    }

    /// <summary>Fresh setup run of the same template with the header fields carried over (only the
    /// dates belong to the new unit).</summary>
    private Task StartAgain()
    {
        // With no job the date set is empty and `carried` becomes null, so setup opens without a
        // template or values.
        var dates = _job?.TemplateSnapshot?.HeaderFields.Where(field => field.Kind == JobFieldKind.Date)
            .Select(field => field.FieldId).ToHashSet() ?? new HashSet<string>();
        var carried = _job?.HeaderValues.Where(pair => !dates.Contains(pair.Key))
            .ToDictionary(pair => pair.Key, pair => pair.Value);
        return OpenSetup(_job?.TemplateId, carried);
    }

    private Task Close() => WindowContext.CloseAsync();

    // ── Report & export ──────────────────────────────────────────────────────────

    private async Task ToggleReport()
    {
        // Acts as a toggle: a second call discards the report, and so does a call without a job.
        if (_reportHtml is not null || _job is null) { _reportHtml = null; return; }
        _busy = true;
        try { _reportHtml = await Export.BuildReportHtml(_job); }
        catch (Exception exception) { ShowToast(exception.Message, "error"); }
        finally { _busy = false; }
    }

    private async Task ExportAs(JobExportFormat format)
    {
        if (_job is null) return;
        // Checked before the save dialog so unsupported devices never see a picker.
        if (!FilePicker.CanSaveFile) { ShowToast(L["Saving files is not supported on this device."], "error"); return; }
        var path = await FilePicker.SaveFileAsync(new CorUI.Services.FileSaveOptions
        {
            Title = format.Title,
            DefaultFileName = Export.SuggestFileName(_job, format.Id),
            Filter = $"{format.Title}|*{format.Extension}",
        });
        // A null path means the save dialog was cancelled, so nothing is exported.
        if (path is null) return;
        _busy = true;
        // Renders the busy state before the export is awaited.
        StateHasChanged();
        try
        {
            var outcome = await Export.Export(_job, format.Id, path);
            foreach (var warning in outcome.Warnings) ShowToast(warning, "info");
            if (await AlertService.ShowConfirm(L["Exported"], L["The job was exported to {0}.", path],
                    new AlertConfirmOptions { ConfirmButton = L["Open"], CancelButton = L["Close"] }))
            {
                // The local path is turned into a file URI so the link opener can handle it.
                await Links.OpenAsync(new Uri(path).AbsoluteUri);
            }
        }
        catch (Exception exception)
        {
            // The failure is logged with its exception before the message is shown to the user.
            RLog.Error(exception, "Job export failed");
            await AlertService.ShowError(L["Not possible"], exception.Message);
        }
        finally { _busy = false; }
    }

    private async Task OpenResultTable()
    {
        // Nothing happens when the job has no result bundle.
        if (_job?.ResultBundleId is not null)
        {
            await MeasurementService.OpenMeasurement(_job.ResultBundleId, _job.Name);
        }
    }

    // ── Toasts ───────────────────────────────────────────────────────────────────

    private void ShowToast(string text, string kind, string? actionLabel = null, Func<Task>? action = null)
    {
        var toast = new Toast(text, kind, actionLabel, action);
        _toasts.Add(toast);
        // At most four toasts are kept, and the oldest is dropped first.
        if (_toasts.Count > 4) _toasts.RemoveAt(0);
        StateHasChanged();
        _ = InvokeAsync(async () =>
        {
            // Errors and toasts with an action stay 6 s, the rest 3.5 s. Remove is a no-op if the
            // toast was already dismissed or dropped.
            await Task.Delay(kind == "error" || action is not null ? 6000 : 3500);
            _toasts.Remove(toast);
            StateHasChanged();
        });
    }

    private async Task RunToastAction(Toast toast)
    {
        // The toast is removed before its action runs, so it disappears even if the action fails.
        _toasts.Remove(toast);
        if (toast.Action is not null) await toast.Action();
    }

    // ── Formatting ───────────────────────────────────────────────────────────────

    private static double? ParseNumber(string? text) => JobAnswers.ParseNumber(text);

    /// <summary>
    /// Invariant culture keeps a dot separator. For example, 0.12345 gives "12.345%" and 0.5 gives
    /// "50%".
    /// </summary>
    private static string Percent(double value) => (value * 100.0).ToString("0.###", CultureInfo.InvariantCulture) + "%";

}
