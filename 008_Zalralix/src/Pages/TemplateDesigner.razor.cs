namespace Zalralix.Pages;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CorUI.Services;
using CorUI.Services.Alert;
using CorUI.Services.Window;
using CorUI;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Jalsavo.DataVault.Entities.Business.Jobs;
using Zalralix.Helpers;
using Zalralix.Services;
using Zalralix.Services.Jobs;
using Microsoft.AspNetCore.Components;

/// <summary>
/// The job template editor. An outline of instructions, reading groups and
/// checks; properties for the selected step are edited in place. A new step
/// is added after the selected one.
/// </summary>
public partial class TemplateDesigner : ZalralixWindow
{
    /// <summary>The template being edited — null opens a new one</summary>
    [Parameter]
    public string? TemplateId { get; set; }

    [Inject]
    private IJobService JobService { get; set; } = null!;

    [Inject]
    private IPartService PartService { get; set; } = null!;

    [Inject]
    private ISchemaService SchemaService { get; set; } = null!;

    [Inject]
    private IComparisonService ComparisonService { get; set; } = null!;

    [Inject]
    private IElementsHubService ElementsHub { get; set; } = null!;

    [Inject]
    private IJobImageAnalysisService Analysis { get; set; } = null!;

    [Inject]
    private IAlertService AlertService { get; set; } = null!;

    [Inject]
    private IFilePickerService FilePicker { get; set; } = null!;

    [Inject]
    private IWindowContext WindowContext { get; set; } = null!;

    /// <summary>
    /// A new JobText is built on every access, wrapping the current localizer.
    /// </summary>
    private JobText Text => new JobText(L);

    private JobTemplate _template = null!;
    private bool _isNew;
    private string? _selected;
    private bool _mobileEditor;
    private bool _dirty;
    private bool _saving;
    private string? _savedMessage;
    // Trial of the step being edited, against an example image.
    private bool _trying;
    private string? _tryNodeId;
    private JobImageAnalysisResult? _tryResult;
    private string? _tryImage;
    private CultureInfo _culture = null!;

    // Conventional choices for a yes/no check.
    private static readonly List<string> YesNoAnswers = new() { "Yes", "No" };

    // Kinds offered when a step is added (Part is chosen from the part library)
    private static readonly JobNodeKind[] AddableKinds =
    {
        JobNodeKind.Position,
        JobNodeKind.Instruction,
        JobNodeKind.ImageAnalysis,
    };

    // What a measurement may ask; "$value" is the instrument's own reading.
    private IReadOnlyList<JobAnalysisMetric> CheckValueMetrics => new[]
    {
        new JobAnalysisMetric("$value", L["Entered value"], "")
    };

    protected override async Task OnInitializedAsync()
    {
        Title = L["Template designer"];

        var parts = await PartService.GetParts();
        // Parts are listed by name for the part picker.
        _parts = parts.OrderBy(p => p.Name).ToList();

        var schemas = await SchemaService.GetAllSchemas();
        // Schemas without an identifier cannot be referenced, so they are left out.
        _schemas = schemas.Where(s => s.Identifier != null).OrderBy(s => s.Name).ToList();

        var references = await ComparisonService.GetAllReferences();
        // A reference with a blank name is shown by its identifier.
        _referenceChoices = references
            .Where(r => r.Identifier != null)
            .OrderBy(r => r.Name)
            .Select(r => new JobAnalysisChoice(r.Identifier!, string.IsNullOrWhiteSpace(r.Name) ? r.Identifier! : r.Name))
            .ToList();

        _recipes = await Analysis.GetRecipes();
        _models = await Analysis.GetAiModels();
        _deviceClasses = await LoadDeviceClasses();

        // An empty id, or an id with no stored template, opens a new blank template.
        var existing = string.IsNullOrEmpty(TemplateId) ? null : await JobService.GetTemplate(TemplateId);
        _isNew = existing == null;
        // Edit a copy so two overlapping edits cannot diverge silently
        _template = existing != null
            ? JsonSerializer.Deserialize<JobTemplate>(JsonSerializer.Serialize(existing))!
            : new JobTemplate { Name = "" };

        // Show the names of metrics that are not known built-ins (an AI column,
        // an uploaded recipe's metric), so a builder is not asked to guess ids.
        foreach (var group in _template.Nodes.Where(node => node.Kind == JobNodeKind.ImageAnalysis))
        {
            await RefreshAnalysisMetrics(group);
        }

        Title = _isNew ? L["New template"] : L["Edit template"];
        _culture = CultureInfo.CurrentUICulture;
        // The guard is set only after the template is loaded, so closing during loading never asks
        // about changes.
        WindowContext.SetCloseGuard(ConfirmClose);
    }

    private async Task<bool> ConfirmClose()
    {
        // With no unsaved edits the window closes without asking.
        if (!_dirty) return true;
        if (_culture != null)
        {
            // The UI culture captured at start-up is put back before the confirm is shown, so the
            // close prompt uses the same language as the editor.
            CultureInfo.CurrentUICulture = _culture;
        }

        return await AlertService.ShowConfirm(L["Discard changes?"], L["The template has changes that are not saved."],
            new AlertConfirmOptions
            {
                ConfirmButton = L["Discard changes"], CancelButton = L["Keep editing"],
                Style = AlertStyle.Warning
            });
    }

    // The device classes a template can ask for: every instrument the station
    // knows about (from Device Command Center), with the well-known ones added
    // so a template naming one stays meaningful without the hub running.
    private async Task<List<JobAnalysisChoice>> LoadDeviceClasses()
    {
        var classes = new List<JobAnalysisChoice>();
        try
        {
            if (ElementsHub.IsAvailable)
            {
                foreach (var device in await ElementsHub.GetDeviceClasses())
                {
                    var id = NormalizeDeviceClass(device.Identifier);
                    // Classes are compared after normalising, so several spellings of one
                    // instrument produce a single entry.
                    if (classes.All(existing => existing.Id != id))
                    {
                        // Show the recognised name, and keep the generator suffix
                        // ("(Mock)") out of it.
                        var title = JobDevices.Title(id, L);
                        classes.Add(new JobAnalysisChoice(
                            id,
                            title == id ? device.Title.Replace("(Mock)", "").Trim() : title));
                    }
                }
            }
        }
        catch
        {
            // the Device Command Center may not be running
        }

        // Well-known classes are added after the hub's, so a class the hub already reported keeps
        // the hub's title.
        foreach (var known in ElementsHub.KnownDeviceClasses.Select(NormalizeDeviceClass).Distinct())
        {
            if (classes.All(existing => existing.Id != known))
            {
                classes.Add(new JobAnalysisChoice(known, DeviceClassTitle(known)));
            }
        }

        // The list is ordered by display name, whichever source a class came from.
        return classes.OrderBy(choice => choice.Name).ToList();
    }

    /// <summary>
    /// Maps a device class spelled any way a test tool spells it to the bare
    /// class a template has to ask for: "EyePointPro/EyePointProPortable 2" and
    /// "(Mock) EyePointProPortable" both become "EyePointProPortable". Without
    /// it a template written from the mock says what the real instrument does
    /// not answer to, and nothing can be started.
    /// </summary>
    public static string NormalizeDeviceClass(string deviceClass) => JobDevices.Normalize(deviceClass);

    private string DeviceClassTitle(string deviceClass) => JobDevices.Title(deviceClass, L);

    // A template may ask for a class that is not currently known (its device
    // offline): keep it selectable so the template is not silently rewritten.
    private IEnumerable<JobAnalysisChoice> DeviceClassOptions(string? current)
    {
        // A class missing from the list is offered under its own title, so the select still shows
        // the stored value.
        if (current != null && _deviceClasses.All(choice => choice.Id != current))
        {
            return _deviceClasses.Append(new JobAnalysisChoice(current, DeviceClassTitle(current)));
        }

        return _deviceClasses;
    }

    private string InheritedDeviceLabel
    {
        get
        {
            var current = _template?.DeviceClass;
            // First cannot fail here, because DeviceClassOptions appends the current class
            // whenever it is not already among the choices.
            return current != null
                ? L["As template ({0})", DeviceClassOptions(current).First(choice => choice.Id == current).Name]
                : L["Any instrument"];
        }
    }

    private JobNode? SelectedNode => _selected == null ? null : _template?.Nodes.FirstOrDefault(node => node.NodeId == _selected);

    public static Task OpenFor(string? templateId) =>
        CorWindow.Open<TemplateDesigner>(designer => designer.TemplateId = templateId);

    private void Select(string nodeId)
    {
        _selected = nodeId;
        _mobileEditor = true;
    }

    // Every edit marks the template unsaved and discards a stale save headline
    private void Change(Action change)
    {
        change();
        Changed();
    }

    private void Changed()
    {
        _dirty = true;
        _savedMessage = null;
        StateHasChanged();
    }

    /// <summary>
    /// This keeps the first 12 of the GUID's 32 hex digits, which is short but still random.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N")[..12];

    private void AddStep(JobNodeKind kind)
    {
        // A new measurement asks for at least 3 readings by default. A check starts as a
        // confirmation, and other kinds as information.
        var node = new JobNode
        {
            NodeId = NewId(),
            Kind = kind,
            MinCount = kind == JobNodeKind.Position ? 3 : 1,
            Check = kind == JobNodeKind.Instruction ? JobCheckKind.Confirm : JobCheckKind.None
        };

        // After the selected step when there is one, otherwise at the end
        var index = _selected == null
            ? _template.Nodes.Count
            : _template.Nodes.FindIndex(existing => existing.NodeId == _selected) + 1;
        // FindIndex gives -1 when the selected id is no longer in the list, so the +1 turns that
        // into 0 and the step goes first. The clamp keeps any index within 0..Count, which Insert
        // accepts.
        _template.Nodes.Insert(Math.Clamp(index, 0, _template.Nodes.Count), node);

        Select(node.NodeId);
        Changed();
    }

    private void Move(JobNode node, int delta)
    {
        var nodes = _template.Nodes;
        var index = nodes.IndexOf(node);
        var target = index + delta;
        // A move past either end is ignored, so moving the first step up does nothing. A node not
        // in the list is ignored too.
        if (index < 0 || target < 0 || target >= nodes.Count) return;

        nodes.RemoveAt(index);
        nodes.Insert(target, node);
        Changed();
    }

    // A copy keeps its structure and criteria, takes fresh ids (an id must be
    // unique within the template) and sits right after the original as "<name> (Copy)".
    private void Duplicate(JobNode node)
    {
        void Renew(JobNode current)
        {
            current.NodeId = NewId();
            foreach (var rule in current.Rules)
            {
                rule.RuleId = NewId();
            }

            foreach (var child in current.Children)
            {
                Renew(child);
            }
        }

        // A JSON round trip gives a deep copy, so the copy shares no child, rule or metric list
        // with the original, and editing one leaves the other alone.
        var copy = JsonSerializer.Deserialize<JobNode>(JsonSerializer.Serialize(node))!;
        // Ids are renewed down the whole tree, including rule ids, so no node or rule id repeats
        // within the template.
        Renew(copy);
        copy.Name = string.IsNullOrWhiteSpace(node.Name) ? "" : $"{node.Name} ({L["Copy"]})";
        // The copy goes directly after the original, wherever the selection is.
        _template.Nodes.Insert(_template.Nodes.IndexOf(node) + 1, copy);
        Select(copy.NodeId);
        Changed();
    }

    // Removing a part or point from the structure takes its criteria with it;
    // a group deliberately keeps its own.
    private async System.Threading.Tasks.Task DeleteStep(JobNode node)
    {
        if (!await AlertService.ShowConfirm(L["Delete step?"],
                L["\"{0}\" and its criteria are removed from the template.", Text.NodeName(node)],
                new AlertConfirmOptions { ConfirmButton = L["Delete"], CancelButton = L["Cancel"], Style = AlertStyle.Warning }))
        {
            return;
        }

        var index = _template.Nodes.IndexOf(node);
        _template.Nodes.Remove(node);
        // Selection moves to the step now at the deleted index, or to the new last step when the
        // deleted one was last. For example, deleting index 4 of 5 leaves 4 steps, so the index
        // clamps to 3. An empty list clears the selection.
        _selected = _template.Nodes.Count == 0 ? null : _template.Nodes[Math.Clamp(index, 0, _template.Nodes.Count - 1)].NodeId;
        Changed();
    }

    private string StepDetail(JobNode node)
    {
        string detail;
        switch (node.Kind)
        {
            case JobNodeKind.Position:
                // With no maximum the text is a floor. With a maximum equal to the minimum it is
                // an exact count. Otherwise it is a range, so 3 and 5 read "3–5 readings".
                detail = node.MaxCount is not { } maximum
                    ? L["at least {0} readings", node.MinCount]
                    : maximum != node.MinCount
                        ? L["{0}–{1} readings", node.MinCount, maximum]
                        : LocalizerPlural.Plural(L, node.MinCount, "{0} reading", "{0} readings");
                break;
            case JobNodeKind.Group:
                var part = PartOf(node);
                detail = part == null
                    ? L["No part chosen"]
                    : $"{part.Name} · {LocalizerPlural.Plural(L, node.Children.Count, "{0} point", "{0} points")}";
                break;
            case JobNodeKind.Instruction:
                detail = CheckLabel(node.Check);
                break;
            case JobNodeKind.ImageAnalysis:
                // OfType drops a recipe or model that is unset or not found. With both found the
                // detail reads "recipe + model".
                var analysis = new[] { _recipes.FirstOrDefault(recipe => recipe.Id == node.RecipeId)?.Name, _models.FirstOrDefault(model => model.Id == node.AiModelId)?.Name }.OfType<string>();
                detail = analysis.Any() ? string.Join(" + ", analysis) : L["No analysis chosen"];
                break;
            default:
                detail = "";
                break;
        }

        // The criteria count is appended only when the step has criteria.
        return detail + (node.Rules.Count > 0 ? $" · {LocalizerPlural.Plural(L, node.Rules.Count, "{0} criterion", "{0} criteria")}" : "");
    }

    private string KindHint(JobNodeKind kind) => kind switch
    {
        JobNodeKind.Position => L["A number of readings over an area or on one spot, without a picture."],
        JobNodeKind.Group => L["A part from the library with its measuring points on a picture."],
        JobNodeKind.Instruction => L["An instruction or a check: confirm, yes/no, a choice, a number or text."],
        JobNodeKind.ImageAnalysis => L["A photo or instrument image analysed with an Image Lab recipe and/or an AI Lab model."],
        _ => ""
    };

    private string CheckLabel(JobCheckKind check) => check switch
    {
        JobCheckKind.None => L["Read only"],
        JobCheckKind.Confirm => L["Confirm"],
        JobCheckKind.YesNo => L["Yes / No"],
        JobCheckKind.Text => L["Text"],
        JobCheckKind.Number => L["Number"],
        JobCheckKind.Choice => L["Choice"],
        _ => check.ToString()
    };

    // The expected value belongs to the check that uses it, so it clears when
    // the check changes.
    private static void SetCheck(JobNode node, JobCheckKind check)
    {
        node.Check = check;
        node.ExpectedValue = null;
        // A number criterion means nothing on any other check.
        if (check != JobCheckKind.Number) node.Rules.RemoveAll(rule => rule.MetricId == "$value");
    }

    private void AddHeaderField()
    {
        _template.HeaderFields.Add(new JobFieldDefinition { FieldId = NewId(), Label = "" });
        Changed();
    }

    // Header fields keep a fixed identity, so reordering must not re-mint ids.
    private void MoveField(JobFieldDefinition field, int delta)
    {
        var fields = _template.HeaderFields;
        var index = fields.IndexOf(field);
        // The same bounds apply here. Only the position changes, and the FieldId stays as it is.
        if (index + delta < 0 || index + delta >= fields.Count) return;

        fields.RemoveAt(index);
        fields.Insert(index + delta, field);
        Changed();
    }

    private Part? PartOf(JobNode node) =>
        node.PartId == null ? null : _parts.FirstOrDefault(part => part.Identifier == node.PartId);

    // Choosing a part rebuilds the group's measure trees from its points,
    // keeping the criteria, repeat counts and methods of points it already had.
    private void SetPart(JobNode group, string? partId)
    {
        group.PartId = partId;
        var part = PartOf(group);

        if (part == null)
        {
            // Choosing no part, or a part not in the library, clears every point of the group with
            // its criteria.
            group.Children = new List<JobNode>();
            return;
        }

        if (string.IsNullOrWhiteSpace(group.Name))
        {
            group.Name = part.Name;
        }

        // Existing children are keyed by their point id, and children without one are not kept.
        var existing = group.Children.Where(child => child.PartPointId != null)
            .ToDictionary(child => child.PartPointId!, child => child);

        // Children follow the part's point order. A child whose point is still on the part is
        // reused whole. A point new to the part gets a fresh tree, and children for points the
        // part no longer has are dropped.
        group.Children = part.Points.Select(point =>
            existing.TryGetValue(point.PointId, out var tree) ? tree : new JobNode
            {
                NodeId = NewId(),
                Kind = JobNodeKind.Position,
                PartPointId = point.PointId,
                RepeatCount = Math.Max(1, point.RepeatCount),
                MetricIds = point.DefaultMetricIds.ToList(),
                ReferenceId = point.DefaultReferenceId
            }).ToList();
    }

    /// <summary>
    /// The value is a fraction and is shown with up to three decimals in invariant culture, so
    /// 0.123456 becomes "12.346%" and 0.5 becomes "50%".
    /// </summary>
    private static string Percent(double value) => (value * 100).ToString("0.###", CultureInfo.InvariantCulture) + "%";
}
