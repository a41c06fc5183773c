/*
 * A dialog that edits a draft copy of a metric (or a blank new one) and reports the outcome
 * through the Completion task. Save returns the built metric, while Cancel or disposal returns
 * null. The draft is created once in OnInitialized from Existing. Validation, parent choices and
 * inherited hints are all computed from the draft against AllMetrics. Because every path uses
 * TrySetResult, only the first outcome counts, so a Dispose after Save leaves the saved metric in
 * place.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Schema;

namespace Zalralix.Components.Schemas;

public partial class MetricDialog : CorUI.CorDialog, IDisposable
{
    // Sentinel option rendered as "No Parent".
    private const string NoParent = "__none__";

    [Parameter]
    public Metric? Existing { get; set; }

    [Parameter]
    public TaskCompletionSource<Metric?>? Completion { get; set; }

    [Parameter]
    public IReadOnlyList<Metric> AllMetrics { get; set; } = [];

    protected override void OnInitialized()
        => Draft = Existing is not null ? MetricDraft.From(Existing) : new MetricDraft();

    /// <summary>
    /// The leading null means no mode is set, and ModeLabel shows it as the default entry.
    /// </summary>
    private static readonly DisplayMode?[] DisplayModeOptions =
        [null, DisplayMode.Visible, DisplayMode.Hidden, DisplayMode.Technical, DisplayMode.CalculatedVisible, DisplayMode.CalculatedHidden, DisplayMode.Developer];

    public override string Title { get; set; } = "Metric";
    public override bool BackdropDismissable { get; set; } = false;
    public override int Width { get; set; } = 640;
    public override int Height { get; set; } = 820;

    private MetricDraft Draft { get; set; } = new();
    private string _standardInput = "";

    private bool IsEditing => Existing is not null;

    private string HeaderTitle => IsEditing
        ? L["Edit Metric: {0}", Existing!.MetricId].ToString()
        : L["Add New Metric"].ToString();

    /// <summary>
    /// The id is trimmed before comparing, and a match on the Existing id is ignored, so editing a
    /// metric without renaming it is not flagged as a duplicate.
    /// </summary>
    private bool IsDuplicateId =>
        Draft.MetricId.Trim() is { Length: > 0 } id
        && AllMetrics.Any(m => m.MetricId == id && m.MetricId != Existing?.MetricId);

    private bool CanSave => Draft.MetricId.Trim().Length > 0 && !IsDuplicateId;

    private IEnumerable<string> ParentOptions
    {
        get
        {
            // When editing, the metric itself and every id returned by GetDescendantIds are left
            // out of the choices; NoParent is then prepended so it is always the first option.
            var excluded = Existing is null
                ? [] // new metric: no restriction
                : MetricEditUtils.GetDescendantIds(Existing.MetricId, AllMetrics).Append(Existing.MetricId).ToHashSet();
            return AllMetrics.Select(m => m.MetricId).Where(id => !excluded.Contains(id)).Prepend(NoParent);
        }
    }

    private string ModeLabel(DisplayMode? mode) => mode?.ToString() ?? L["Default (visible)"];

    private static string TypeLabel(DataTypes type) => type.ToString().ToLowerInvariant();

    private string CurrentTypeLabel => TypeLabel(MetricEditUtils.WithArray(Draft.BaseDataType, Draft.IsArray));

    private RenderFragment? InheritedHint(Func<Metric, string?> selector)
    {
        if (Draft.Parent is null) return null;
        // A throwaway metric with only the draft's parent set is passed to GetEffective, and the
        // hint is rendered only when the result is non-empty.
        var draftMetric = new Metric("__draft__", "", [], DataTypes.String, Parent: Draft.Parent);
        var inherited = MetricEditUtils.GetEffective(draftMetric, selector, AllMetrics);
        return string.IsNullOrEmpty(inherited)
            ? null
            : builder => { builder.OpenElement(0, "span"); builder.AddAttribute(1, "class", "hint"); builder.AddContent(2, L["Inherited: {0}", inherited]); builder.CloseElement(); };
    }

    /// <summary>
    /// Null or non-numeric input yields null, e.g. "12" gives 12 and "abc" gives null.
    /// </summary>
    private static int? ParseInt(object? value) => int.TryParse(value?.ToString(), out var v) ? v : null;

    private void OnStandardKeyDown(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs args)
    {
        if (args.Key == "Enter") AddStandard();
    }

    private void AddStandard()
    {
        // Blank or already-listed entries are skipped, but the input box is cleared either way.
        var value = _standardInput.Trim();
        if (value.Length > 0 && !Draft.StandardCompliance.Contains(value))
            Draft.StandardCompliance.Add(value);
        _standardInput = "";
    }

    private async Task Save()
    {
        // Save does nothing while the trimmed id is empty or duplicated.
        if (!CanSave) return;
        Completion?.TrySetResult(Draft.ToMetric());
        await Close();
    }

    private async Task Cancel()
    {
        Completion?.TrySetResult(null);
        await Close();
    }

    /// <summary>
    /// Completing with null keeps an awaiting caller from waiting forever if the dialog is torn
    /// down without a choice.
    /// </summary>
    public void Dispose() => Completion?.TrySetResult(null);
}
