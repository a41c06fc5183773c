/*
 * Loads the lookup lists and either an existing template by id or a new one, then lets the user
 * edit its step nodes and header fields in place. Every edit goes through Changed, which sets the
 * dirty flag, clears the saved message and re-renders. Save writes the template and sets the saved
 * message, which SaveAndStart checks before starting a job from the template and navigating to it.
 * RebuildPositions regenerates a part step's child positions from the point lists of the chosen
 * part.
 */
using CorUI.Controls;
using Microsoft.AspNetCore.Components;
using Zalralix.Components.Jobs;
using Zalralix.Helpers;
using Zalralix.Services.Jobs;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Jobs;
using Jalsavo.DataVault.Entities.Business.Schemas;

namespace Zalralix.Pages;

/// <summary>
/// Designs a <see cref="JobTemplate"/>: the step tree on the left, the
/// currently selected step's settings on the right.
/// </summary>
public partial class TemplateDesigner : ZalralixWindow
{
    [Inject] JobTemplateService Templates { get; set; } = default!;
    [Inject] DeviceSchemaWrapper Schemas { get; set; } = default!;
    [Inject] IJobTemplate JobTemplate { get; set; } = default!;
    [Inject] ImageAnalysisService Analysis { get; set; } = default!;

    /// <summary>Id of a template to open; null creates a new one.</summary>
    [Parameter] public string? TemplateId { get; set; }

    JobTemplate? _template;
    IReadOnlyList<DeviceSchema> _schemas = [];
    IReadOnlyList<Part> _parts = [];
    IReadOnlyList<JobAnalysisChoice> _models = [];
    IReadOnlyList<JobAnalysisChoice> _recipes = [];
    IReadOnlyList<JobAnalysisChoice> _referenceChoices = [];

    /// <summary>Id of the selected node; null shows the header/criteria panel.</summary>
    string? _selected;

    bool _dirty;
    string? _savedMessage;
    bool _saving;
    bool _mobileEditor;

    protected override async Task OnParametersSetAsync()
    {
        // All lookup lists are reloaded each time parameters are set, so a new TemplateId always
        // sees current data.
        _schemas   = Schemas.GetAll().ToList();
        _parts     = JobTemplate.Parts;
        _models    = Analysis.AiModels();
        _recipes   = Analysis.Recipes();
        _referenceChoices = Analysis.ReferenceChoices();

        if (TemplateId != null)
            _template = Templates.Get(TemplateId);
        else
        {
            _template = new JobTemplate();
            // The dialog is awaited, so the setup below runs only after the user closes it.
            await Modal.WarningOk(_("New template"),
                _("A template describes one measurement job: which header fields an operator fills in, which instrument to use with which settings, and what a result must achieve."));
        }

        // Editing state is reset so flags from a previously shown template do not carry over.
        _dirty = false;
        _savedMessage = null;
        _mobileEditor = false;
        // Selects the first node, or null (the header panel) when the template has no nodes.
        _selected = _template!.Nodes.FirstOrDefault()?.NodeId;
        // A template named "Pump" gives the title "Template Pump"; a blank name gives just
        // "Template".
        Title = string.IsNullOrWhiteSpace(_template?.Name) ? _("Template") : $"{_("Template")} {_template.Name}";
    }

    // --- Navigation & editing -----------------------------------------

    void Select(string? nodeId)
    {
        _selected = nodeId;
        // Selecting a node raises the same editor flag as AddStep; only OnParametersSetAsync
        // resets it.
        _mobileEditor = true;
    }

    /// <summary>Marks the template dirty.</summary>
    void Changed()
    {
        _dirty = true;
        // Any edit clears a stale "Saved" message.
        _savedMessage = null;
        StateHasChanged();
    }

    void Change(Action action)
    {
        // The action runs first, so the re-render in Changed sees the mutation.
        action();
        Changed();
    }

    async Task Save()
    {
        if (_template == null)
            return;
        _saving = true;
        try
        {
            Templates.Save(_template);
            _dirty = false;
            _savedMessage = _("Saved");
        }
        finally
        {
            // The finally block resets the flag even when Templates.Save throws; the exception
            // then propagates and _dirty stays set.
            _saving = false;
        }
    }

    /// <summary>
    /// Saves and then starts a job from the template so the operator lands
    /// straight in the job itself.
    /// </summary>
    async Task SaveAndStart()
    {
        if (_template == null)
            return;
        await Save();
        if (_savedMessage == null)
            return;

        var job = JobTemplate.StartFromTemplate(_template.JobTemplateId);
        // When no job is returned, the page stays where it is; otherwise it goes to a route such
        // as "job/42".
        if (job != null)
            Navigation.NavigateTo($"job/{job.Id}");
    }

    // --- Template structure ---------------------------------------------

    void AddStep(JobNodeKind kind)
    {
        var node = JobTemplate.NewNode(kind);
        // New steps are appended at the end and selected.
        _template!.Nodes.Add(node);
        _selected = node.NodeId;
        _mobileEditor = true;
        Changed();
    }

    void Move(JobNode node, int delta)
    {
        var index = _template!.IndexOf(node.NodeId);
        var target = index + delta;
        // Moving the first node up gives target -1 and is ignored, as is an unknown node (index
        // -1); index 2 with delta -1 moves to 1.
        if (index < 0 || target < 0 || target >= _template.Nodes.Count)
            return;
        Change(() => _template.Nodes.Move(index, target));
    }

    void Duplicate(JobNode node)
    {
        var clone = node.Clone();
        // The clone needs its own id, because IndexOf, Remove and selection all look nodes up by
        // NodeId.
        clone.NodeId = JobNode.NewId();
        // "Pump" becomes "Pump (copy)".
        clone.Name = string.IsNullOrWhiteSpace(clone.Name) ? node.Name : $"{clone.Name} {_("(copy)")}";
        var index = _template!.IndexOf(node.NodeId);
        // The clone goes right after the original, or at the end if the original is not found.
        _template.Nodes.Insert(index < 0 ? _template.Nodes.Count : index + 1, clone);
        _selected = clone.NodeId;
        Changed();
    }

    async Task DeleteStep(JobNode node)
    {
        if (!await Modal.Confirm(_("Delete this step?"),
                $"{_("The step")} «{Text.NodeName(node)}» {_("and its positions will be removed.")}", Localizer))
            return;

        Change(() => _template!.Remove(node.NodeId));
        // If the deleted step was selected, selection falls back to the first remaining step, or
        // null.
        if (_selected == node.NodeId)
            _selected = _template!.Nodes.FirstOrDefault()?.NodeId;
    }

    void SetCheck(JobNode node, JobCheckKind check)
    {
        // Unlike most edits, SetCheck does not call Changed itself.
        node.Check = check;
        if (check == JobCheckKind.Choice && node.Choices.Count == 0)
            node.Choices = ["OK", "Defect"];
        if (check == JobCheckKind.YesNo)
            node.ExpectedValue = node.ExpectedValue is "yes" or "no" ? node.ExpectedValue : null;
    }

    void SetPart(JobNode node, string? partid)
    {
        node.PartId = partid;
        RebuildPositions(node);
    }

    /// <summary>
    /// Creates one position per point of the part's measurement layout;
    /// positions match by the point they observe, so existing positions keep
    /// their rules and photo wishes, and ones whose point was removed go.
    /// </summary>
    void RebuildPositions(JobNode node)
    {
        // With no matching part, the point list is empty and every existing position is removed.
        var part = JobTemplate.Part(node.PartId);
        var points = part?.Points ?? [];
        var points2 = JobTemplate.Part2(node.PartId)?.Points ?? [];

        void Build(List<JobNode> children, IReadOnlyList<PartPoint> points, Func<JobNode, PartPoint?> point)
        {
            // Children must have distinct, non-null PartPointId values, or ToDictionary throws.
            var existing = children.ToDictionary(k => k.PartPointId);
            children.Clear();
            foreach (var pointid in points.Select(k => k.PointId))
            {
                // With points A, B and C and children for A and D, A is reused with its settings,
                // B and C are created, and D is dropped. The result follows the part's point
                // order.
                var position = existing.TryGetValue(pointid, out var found) ? found : new JobNode(JobNodeKind.Position);
                position.PartPointId = pointid;
                // The position's name is refreshed from the point's current name.
                if (point(position) is { } part)
                    position.Name = part.Name;
                children.Add(position);
            }
        }

        // Children follow Part and Children2 follows Part2, using the same matching.
        Build(node.Children, points, position => points.FirstOrDefault(k => k.PointId == position.PartPointId));
        Build(node.Children2, points2, position => points2.FirstOrDefault(k => k.PointId == position.PartPointId));
    }

    // --- Header fields ---------------------------------------------------

    void AddHeaderField() => Change(() => _template!.HeaderFields.Add(new JobFieldDefinition
    {
        Label = _("New field")
    }));

    void MoveField(JobFieldDefinition field, int delta)
    {
        var index = _template!.HeaderFields.IndexOf(field);
        var target = index + delta;
        // Uses the same bounds rule as Move; the field is found by reference.
        if (index < 0 || target < 0 || target >= _template.HeaderFields.Count)
            return;
        Change(() => _template.HeaderFields.Move(index, target));
    }

    /// <summary>
    /// " a, ,b " gives ["a", "b"]; null gives an empty list.
    /// </summary>
    static List<string> SplitList(object? value) => value?.ToString()?
        .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList() ?? [];

    /// <summary>
    /// "12" gives 12; null or "abc" gives null.
    /// </summary>
    static int? Int(object? value) => int.TryParse(value?.ToString(), out var number) ? number : null;
}
