/*
 * Handles the current step of a job run: offering unlinked measurements, removing readings with
 * undo, recording answers, notes, skips and completion, adding photos and image analyses, and
 * building the rule and reading rows the page shows. Most actions read Current, return early when
 * no step or job is loaded, and pass the step plus a recorder call to Record. That call returns
 * the assigned measurement id for assignments and null otherwise. Rule rows pair acceptance rules
 * with results from _evaluation by rule id and node id, where a null node id means a job-level
 * rule. Readings come from _readings, keyed by measurement id.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Localization;
using Zalralix.Services;
using Zalralix.Services.Jobs;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Jobs;

namespace Zalralix.Pages;

public partial class JobRunner : ZalralixWindow, IDisposable
{
   private async Task ToggleExisting()
   {
      // The flag flips first, so closing the panel, or a job without a result bundle, only changes
      // visibility and loads nothing.
      _showExisting = !_showExisting;

      if (!_showExisting || _job?.ResultBundleId == null)
         return;

      // The list is reset before loading, so a missing bundle leaves it empty rather than holding
      // earlier entries.
      _existing = [];
      var bundle = await MeasurementService.GetMeasurementBundle(_job.ResultBundleId);

      if (bundle != null)
      {
         // Collects every measurement id already attached to any step's result, so only
         // measurements not yet linked are offered.
         var linked = _job.Results.SelectMany(result => result.MeasurementIds).ToHashSet();

         await foreach (var measurement in MeasurementService.GetSortedMeasurements(
            bundle, null, false, CancellationToken.None, 0, 60))
         {
            // Measurements without an identifier cannot be assigned, so they are left out as well.
            if (measurement.Identifier != null && !linked.Contains(measurement.Identifier))
               _existing.Add(measurement);
         }
      }
   }

   private async Task AssignExisting(CompactMeasurement measurement)
   {
      var step = Current;

      if (step == null || _job == null || measurement.Identifier == null)
         return;

      // The panel closes before the assignment is recorded.
      _showExisting = false;
      await Record(step, async () =>
      {
         await Recorder.AssignExisting(_job.Identifier, step.Node.NodeId, measurement.Identifier);
         return measurement.Identifier;
      });
   }

   private async Task RemoveReading(string measurementId)
   {
      var step = Current;

      if (step == null || _job == null)
         return;

      var jobId = _job.Identifier;
      var nodeId = step.Node.NodeId;
      // The position is captured before removal so that undo can put the reading back at its old
      // index. IndexOf returns -1 for an unlisted id, and undo turns that into a null position.
      var position = ResultOf(step.Node).MeasurementIds.IndexOf(measurementId);
      await Record(step, async () => { await Recorder.RemoveReading(jobId, nodeId, measurementId); return null; });

      ShowToast(L["The reading was removed from the step; the measurement stays in the table."], "info",
         L["Undo"], () => Record(_steps.First(candidate => candidate.Node.NodeId == nodeId), async () =>
         {
            await Recorder.AssignExisting(jobId, nodeId, measurementId, position < 0 ? null : position);
            return measurementId;
         }));
   }

   private async Task Answer(string value)
   {
      var step = Current;

      if (step == null || _job == null)
         return;

      await Record(step, async () =>
      {
         await Recorder.SetAnswer(_job.Identifier, step.Node.NodeId, value);
         return null;
      });
   }

   private async Task SubmitTextAnswer()
   {
      var step = Current;

      if (step == null)
         return;

      // An unsaved draft takes precedence over the stored value. When both are null the answer is
      // an empty string, and the result is trimmed.
      var value = (_answerDraft ?? ResultOf(step.Node).Value ?? "").Trim();

      // The number check applies only to non-empty input, so an empty answer is saved as it is.
      if (step.Node.Check == JobCheckKind.Number && value.Length > 0)
      {
         if (ParseNumber(value) is not { } number)
         {
            ShowToast(L["\"{0}\" is not a number.", value], "error");
            return;
         }

         // The parsed number is stored in invariant format, so the saved text does not depend on
         // the UI culture.
         value = number.ToString(CultureInfo.InvariantCulture);
      }

      // The draft is cleared so the field shows the stored answer afterwards.
      _answerDraft = null;
      await Answer(value);
   }

   private string AnswerClass(JobNode node, string? answer)
   {
      // With no expected value there is no styling. Otherwise matching ignores case, so expected
      // "Yes" and answer "yes" gives "good".
      if (string.IsNullOrEmpty(node.ExpectedValue))
         return "";

      return string.Equals(node.ExpectedValue, answer, StringComparison.OrdinalIgnoreCase) ? "good" : "bad";
   }

   private async Task CompleteStep()
   {
      var step = Current;

      if (step == null || _job == null)
         return;

      await Record(step, async () =>
      {
         await Recorder.CompleteStep(_job.Identifier, step.Node.NodeId);
         return null;
      });

      // Only decision steps and steps without a check advance on their own, to the first
      // incomplete step after the current one. When every later step is complete, FindIndex
      // returns -1 and nothing moves.
      if (step.Node.Kind == JobNodeKind.Decision || step.Node.Check == JobCheckKind.None)
      {
         var next = _steps.FindIndex(_current + 1, candidate => !IsComplete(candidate.Node));

         if (next >= 0)
            await MoveTo(next);
      }
   }

   private async Task Skip(bool skipped)
   {
      var step = Current;

      if (step == null || _job == null)
         return;

      await Record(step, async () =>
      {
         await Recorder.SetSkipped(_job.Identifier, step.Node.NodeId, skipped);
         return null;
      });

      // Skipping advances one step unless this is the last step; unskipping stays put.
      if (skipped && _current < _steps.Count - 1)
         await MoveTo(_current + 1);
   }

   private async Task SaveNotes(string notes)
   {
      var step = Current;

      // Notes are written only when they differ from the stored ones, and they go directly to the
      // recorder without Record.
      if (step != null && _job != null && notes != ResultOf(step.Node).Notes)
         await Recorder.SetNotes(_job.Identifier, step.Node.NodeId, notes);
   }

   /// <summary>Opens an image picker and returns the chosen file's bytes, or null when nothing is picked.</summary>
   private async Task<byte[]?> PickImage()
   {
      var files = await FilePicker.PickFilesAsync(new CorUI.Services.FilePickerOptions
      {
         Title = L["Open image file"],
         Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.webp;*.tif;*.tiff|All files|*.*"
      });

      // Only the first picked file is read.
      return files.Count == 0 ? null : await File.ReadAllBytesAsync(files[0]);
   }

   private async Task AddPhoto()
   {
      var step = Current;

      // The picker opens only after the step and job checks pass; cancelling it ends the action
      // with no change.
      if (step == null || _job == null || await PickImage() is not { } bytes)
         return;

      await Record(step, async () =>
      {
         await Recorder.AddPhoto(_job.Identifier, step.Node.NodeId, bytes);
         return null;
      });
   }

   private async Task RemovePhoto(string fileId)
   {
      var step = Current;

      if (step != null && _job != null)
      {
         await Record(step, async () =>
         {
            await Recorder.RemovePhoto(_job.Identifier, step.Node.NodeId, fileId);
            return null;
         });
      }
   }

   private async Task AnalysePhoto()
   {
      var step = Current;

      if (step == null || _job == null || await PickImage() is not { } bytes)
         return;

      // _busy is set and rendered before the analysis starts. The finally block clears it even if
      // recording throws.
      _busy = true;
      StateHasChanged();

      try
      {
         await Record(step, async () =>
         {
            // The result and its node are kept so the page can show the analysis under that step.
            // An analysis error is shown as a toast but is still recorded.
            _lastAnalysis = await Recorder.AddImageAnalysis(_job.Identifier, step.Node.NodeId, bytes);
            _lastAnalysisNode = step.Node.NodeId;

            if (_lastAnalysis.Error != null)
               ShowToast(_lastAnalysis.Error, "error");

            return null;
         });
      }
      finally
      {
         _busy = false;
      }
   }

   private async Task AnalyseDeviceImage(StepView step, string measurementId)
   {
      // Analysis needs a result bundle plus either a recipe or an AI model on the node.
      if (_job?.ResultBundleId == null || (step.Node.RecipeId == null && step.Node.AiModelId == null))
         return;

      var measurement = await MeasurementService.GetCompactMeasurement(_job.ResultBundleId, measurementId);
      var image = measurement == null ? null :
         await Analysis.ImageOf(measurement, step.Node.Metadata.GetValueOrDefault("image.source"));

      if (image == null)
      {
         ShowToast(L["The reading carries no image to analyse."], "error");
         return;
      }

      // The device reading is removed from the step first and the analysis result is added in its
      // place. Unlike the other actions, this does not go through Record.
      await Recorder.RemoveReading(_job.Identifier, step.Node.NodeId, measurementId);
      _lastAnalysis = await Recorder.AddImageAnalysis(_job.Identifier, step.Node.NodeId, image);
      _lastAnalysisNode = step.Node.NodeId;

      if (_lastAnalysis.Error != null)
         ShowToast(_lastAnalysis.Error, "error");
   }

   private IEnumerable<(AcceptanceRule Rule, RuleResult? Outcome, string? Scope)> StepRules(StepView step)
   {
      // Rows are yielded in order: step rules under the step's node id, group rules under the
      // group's id with the group name as scope, and job rules last.
      foreach (var rule in step.Node.Rules)
         yield return (rule, Outcome(rule, step.Node.NodeId), null);

      if (step.Group != null)
      {
         foreach (var rule in step.Group.Rules)
            yield return (rule, Outcome(rule, step.Group.NodeId), Text.NodeName(step.Group));
      }

      // Job-level rules appear only on measuring steps where at least one linked reading contains
      // the rule's metric.
      foreach (var pair in JobRules.Where(pair =>
         IsMeasuring(step.Node) && ReadingValuesOf(step).Any(values => values.ContainsKey(pair.Rule.MetricId))))
         yield return (pair.Rule, Outcome(pair.Rule, null), L["whole job"]);
   }

   /// <summary>
   /// GroupRules gathers the rules of every group node in the template snapshot, each labelled with
   /// its group's name.
   /// </summary>
   private IEnumerable<(AcceptanceRule Rule, RuleResult? Outcome, string? Scope)> JobRules =>
      (_job?.TemplateSnapshot?.Rules ?? []).Select(rule => (rule, Outcome(rule, null), (string?)null));

   private IEnumerable<(AcceptanceRule Rule, RuleResult? Outcome, string? Scope)> GroupRules =>
      (_job?.TemplateSnapshot?.Nodes ?? [])
         .Where(node => node.Kind == JobNodeKind.Group)
         .SelectMany(group => group.Rules.Select(rule => (rule, Outcome(rule, group.NodeId), (string?)Text.NodeName(group))));

   /// <summary>
   /// A null nodeId matches job-level results. The first match wins, and the result is null when
   /// nothing has been evaluated.
   /// </summary>
   private RuleResult? Outcome(AcceptanceRule rule, string? nodeId) =>
      _evaluation.RuleResults.FirstOrDefault(result => result.RuleId == rule.RuleId && result.NodeId == nodeId);

   private string RuleName(AcceptanceRule rule)
   {
      // An explicit name wins; otherwise a label is built from the statistic and the metric.
      if (!string.IsNullOrWhiteSpace(rule.Name))
         return rule.Name;

      var metric = MetricName(rule.MetricId);

      return rule.Statistic switch
      {
         RuleStatistic.Each => L["Every reading of {0}", metric],
         RuleStatistic.Count => L["Number of readings"],
         RuleStatistic.ShareBelow => L["Share of {0} below {1}", metric, JobText.Number(rule.Threshold)],
         RuleStatistic.ShareAbove => L["Share of {0} above {1}", metric, JobText.Number(rule.Threshold)],
         _ => Text.StatisticLabel(rule.Statistic) + " " + metric
      };
   }

   private string RuleValue(AcceptanceRule rule, RuleResult? outcome)
   {
      // Share rules report a percentage, so their unit is "%" and the rule's own lower bound is
      // not used as a fallback.
      var thresholdRule = rule.Statistic is RuleStatistic.ShareBelow or RuleStatistic.ShareAbove;
      var unit = thresholdRule ? "%" : MetricUnit(rule.MetricId);
      // Without a value a dash is shown. A unit follows after a space, and none is added when the
      // unit is blank.
      var value = (outcome?.Value).HasValue
         ? JobText.Number(outcome!.Value) + (string.IsNullOrWhiteSpace(unit) ? "" : unit == "%" ? " %" : " " + unit)
         : "–";
      // Limits from the outcome take precedence over the rule's limits.
      var limits = JobText.Limits(outcome?.Lower ?? (thresholdRule ? null : rule.Lower), outcome?.Upper ?? rule.Upper, unit);

      // With no value yet but too few readings, the hint replaces the limits. For example,
      // MinReadings 5 and Count 3 gives "from 5 readings".
      if (outcome?.Value is null && outcome?.Count > 0 && rule.MinReadings > outcome.Count)
         return L["from {0} readings", rule.MinReadings];

      var target = JobText.Limits(outcome?.WarningLower, outcome?.WarningUpper, unit);

      // Warning limits are appended as a target, after a middle dot when hard limits exist.
      if (target.Length > 0)
         limits = limits.Length == 0 ? L["target {0}", target] : $"{limits} · {L["target {0}", target]}";

      return limits.Length == 0 ? value : $"{value}  ({limits})";
   }

   private IEnumerable<IReadOnlyDictionary<string, double>> ReadingValuesOf(StepView step) =>
      ResultOf(step.Node).MeasurementIds.Where(_readings.ContainsKey).Select(id => _readings[id].Values);

   private JobVerdict? ReadingVerdict(StepView step, string measurementId)
   {
      if (!_readings.TryGetValue(measurementId, out var reading))
         return null;

      JobVerdict? verdict = null;

      // Only "Each" rules from the step and its group are checked for a single reading, and Worse
      // keeps the harsher verdict. The result is null when no such rule exists.
      foreach (var rule in step.Node.Rules.Concat(step.Group?.Rules ?? []).Where(rule => rule.Statistic == RuleStatistic.Each))
      {
         var outcome = JobEvaluator.EvaluateRule(rule, null, [reading],
            id => _references.GetValueOrDefault(id), _job?.HeaderValues);
         verdict = VerdictClassifier.Worse(verdict, outcome.Verdict);
      }

      return verdict;
   }

   private IEnumerable<(string Name, string Value)> ReadingValues(StepView step, string measurementId)
   {
      // A placeholder row is shown while the reading is not loaded yet.
      if (!_readings.TryGetValue(measurementId, out var reading))
         return [(L["Reading"], "…")];

      // Metric ids from the node, the group and the step's rules are deduplicated, then reduced to
      // those the reading actually contains.
      var ids = step.Node.MetricIds
         .Concat(step.Group?.MetricIds ?? [])
         .Concat(RuleMetricIds(step))
         .Distinct()
         .ToList()
         .Where(reading.Values.ContainsKey)
         .ToList();

      // When nothing matches, the reading's first three values are used instead; at most four rows
      // are returned.
      if (ids.Count == 0)
         ids = reading.Values.Keys.Take(3).ToList();

      return ids.Take(4).Select(id => (MetricName(id), JobText.Number(reading.Values[id])));
   }
}
