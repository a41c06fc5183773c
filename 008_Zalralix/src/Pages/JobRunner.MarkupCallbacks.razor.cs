/*
 * Binds the job runner page's form inputs to its state and maps button callbacks onto shared
 * navigation and answer routines. Setup events fill the job name, operator, target bundle and
 * header values, while step events write `_answerDraft`, notes and the selected device, or call
 * `MoveTo`, `Skip`, `Answer` and `GoToSummary`.
 */
using Microsoft.AspNetCore.Components;
using Jalsavo.DataVault.Entities.Business.Jobs;

namespace Zalralix.Pages;

public partial class JobRunner : ZalralixWindow, IDisposable
{
    #region Fields & Properties

    /// <summary>
    /// Bundles a step's node with its optional group and point, its index within that group and a
    /// display name.
    /// </summary>
    private sealed record StepView(JobNode Node, JobNode? Group, PartPoint? Point, int IndexInGroup, string Name);
    private sealed record Toast(string Text, string Kind, string? ActionLabel = null, Func<Task>? Action = null);

    /// <summary>A numeric result laid out for the per-step chart.</summary>
    private sealed record ChartData(string Label, IReadOnlyList<double> Values, double? Lower, double? Upper);

    #endregion Fields & Properties

    #region Events

    private void OnRootReference(ElementReference value) => _root = value;

    private void ClearTemplate() => _setupTemplateId = null;

    #region Setup-phase changed-events

    /// <summary>
    /// A null value becomes an empty string here, whereas the answer-draft handlers keep null.
    /// </summary>
    private void OnJobNameChanged(ChangeEventArgs e) => _jobName = e.Value?.ToString() ?? string.Empty;

    private void OnOperatorNameChanged(ChangeEventArgs e) => _operator = e.Value?.ToString() ?? string.Empty;

    /// <summary>
    /// An empty or missing selection is stored as null rather than "", so no bundle counts as
    /// chosen.
    /// </summary>
    private void OnTargetBundleChanged(ChangeEventArgs e)
        => _targetBundleId = string.IsNullOrEmpty(e.Value?.ToString()) ? null : e.Value.ToString();

    #endregion Setup-phase changed-events

    private Task OnFinishJob() => GoToSummary();
    private Task OnSkipInPlace() => Skip(false);

    #region Answer-entry methods

    private Task AnswerYes() => Answer("yes");
    private Task AnswerNo() => Answer("no");

    /// <summary>
    /// Binds the yes/no answer-draft field to a value supplied by the caller.
    /// </summary>
    /// <param name="e">An object that contains the event data.</param>
    private void OnAnswerDraftChanged(ChangeEventArgs e) => _answerDraft = e.Value?.ToString();

    /// <summary>
    /// String-field answer-draft change event binder.
    /// </summary>
    private void OnStringAnswerChanged(ChangeEventArgs e) => _answerDraft = e.Value?.ToString();

    /// <summary>
    /// Notes are saved on every change event rather than held as a draft.
    /// </summary>
    private Task OnNotesChanged(ChangeEventArgs e) => SaveNotes(e.Value?.ToString());

    private void OnDeviceChanged(ChangeEventArgs e) => _selectedDeviceId = e.Value?.ToString();

    #endregion

    /// <summary>
    /// `_current - 1` is passed unchecked, so any range handling at the first step belongs to
    /// `MoveTo`.
    /// </summary>
    private Task GoBack() => MoveTo(_current - 1);
    /// <summary>
    /// Passes true where `OnSkipInPlace` passes false, and both go through `Skip`.
    /// </summary>
    private Task SkipStep() => Skip(true);
    /// <summary>
    /// A second call for the same `FieldId` overwrites the first value, which is stored
    /// unnormalised.
    /// </summary>
    private void SetHeader(JobFieldDefinition field, string value) => _header[field.FieldId] = value;

    /// <summary>A header value as stored: numbers in invariant form, everything else trimmed.</summary>
    private string Normalise(KeyValuePair<string, string> pair) =>
        SetupTemplate?.HeaderFields.FirstOrDefault(field => field.FieldId == pair.Key) is { Kind: JobFieldKind.Number }
        && ParseNumber(pair.Value) is { } number
            ? number.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : pair.Value.Trim();
    private Task OnSkipSaveNext() => MoveTo(_current + 1);
    private Task OnReviewSummary() => GoToSummary();

    #endregion Events

    #region View-model helpers

    private int MeasurementCountOf(StepView item) => ResultOf(item.Node).MeasurementIds.Count;

    /// <summary>
    /// Takes the indexed pair so it can act as a filter over numbered steps, and ignores `Index`.
    /// </summary>
    private bool IsIncomplete((StepView Step, int Index) pair) => !IsComplete(pair.Step.Node);

    /// <summary>
    /// Assumes `_job` is loaded; a missing key or a whitespace-only value counts as unset.
    /// </summary>
    private bool HasHeaderValue(JobFieldDefinition definition)
        => !string.IsNullOrWhiteSpace(_job!.HeaderValues.GetValueOrDefault(definition.FieldId));

    #endregion View-model helpers
}
