/*
 * A window that edits a device schema's name, version and ordered metric list. The schema comes
 * from a given draft, is loaded by id, or is created new. Edits go into working fields and are
 * copied onto the schema only in Save, which then creates or updates it through the schema
 * service. The metrics table can be filtered by search, shows a chosen set of columns with
 * effective (possibly inherited) values, and supports drag reordering plus add, edit and delete
 * through a dialog. Completion receives the saved schema, or null on cancel or when the window is
 * disposed unsaved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CorUI;
using CorUI.Controls;
using CorUI.Services.Alert;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Zalralix.Components.Schemas;
using Zalralix.Helpers;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.Schemas;
using Zalralix.Components;
using Schema;

namespace Zalralix.Pages;

public partial class SchemaEditor : ZalralixWindow, IDisposable
{
    /// <summary>Editing mode: the schema id to load from storage.</summary>
    [Parameter] public string? SchemaId { get; set; }

    /// <summary>Creation mode: a draft schema. The draft is saved only when
    /// the user presses Save.</summary>
    [Parameter] public DeviceSchema? Draft { get; set; }

    /// <summary>Receives the saved schema, or null when cancelled.</summary>
    [Parameter] public TaskCompletionSource<DeviceSchema?>? Completion { get; set; }

    [Inject] private ISchemaService SchemaService { get; set; } = default!;
    [Inject] private IAlertService AlertService { get; set; } = default!;
    [Inject] private IStringLocalizer<Global> L { get; set; } = default!;

    public override int Width { get; set; } = 1080;
    public override int Height { get; set; } = 860;

    /// <summary>
    /// The schema being edited; the fields below are working copies that only reach it in Save.
    /// </summary>
    private DeviceSchema? _schema;
    private string _name = "";
    private string _version = "1.0";
    private List<Metric> _metrics = new();
    private string _search = "";
    /// <summary>
    /// Id of the metric currently being dragged; every call to HandleDrop clears it.
    /// </summary>
    private string? _dragId;
    /// <summary>
    /// Set by Save so that Dispose does not also try to resolve Completion with null.
    /// </summary>
    private bool _saved;

    /// <summary>
    /// The single options instance read and written by the ValidationRules closures.
    /// </summary>
    private readonly MetricEditUtils.ValidationOptions _validation = new();

    private bool IsBuiltIn => _schema?.IsBuiltIn ?? false;

    protected override async Task OnInitializedAsync()
    {
        Title = L["Schema Editor"];

        // Draft takes precedence over SchemaId; if neither is given or the lookup yields null, a
        // new empty schema is used.
        _schema = Draft ?? (SchemaId != null ? await SchemaService.GetSchema(SchemaId) : null);
        _schema ??= new DeviceSchema();

        _name = _schema.Name;
        _version = _schema.Version;
        // A copy, so adding, removing and reordering do not touch the schema's own list until
        // Save.
        _metrics = _schema.Metrics.ToList();
    }

    #region Column visibility

    /// <summary>
    /// The order here fixes the column order on screen, whatever order the columns were toggled in.
    /// </summary>
    private static readonly string[] ToggleableColumns =
    {
        "names", "longNames", "category", "parent", "dataType", "mimeType",
        "unit", "decimalPlaces", "arrayIndex", "range", "format", "displayMode",
        "visualRepresentation", "standards"
    };

    private readonly HashSet<string> _visibleColumns =
        new() { "names", "category", "parent", "dataType", "unit", "standards" };

    /// <summary>
    /// If "unit" is switched off and on again, it still appears after "dataType", because the order
    /// comes from ToggleableColumns.
    /// </summary>
    private List<string> VisibleToggleableColumns =>
        ToggleableColumns.Where(_visibleColumns.Contains).ToList();

    private void ToggleColumn(string column)
    {
        // Remove returns false when the column is hidden, so one call shows a hidden column or
        // hides a shown one.
        if (!_visibleColumns.Remove(column)) _visibleColumns.Add(column);
    }

    /// <summary>
    /// A key with no label falls back to the raw key.
    /// </summary>
    private string ColumnLabel(string column) => column switch
    {
        "names" => L["Names"],
        "longNames" => L["Long Names"],
        "category" => L["Category"],
        "parent" => L["Parent"],
        "dataType" => L["Data Type"],
        "mimeType" => L["MIME Type"],
        "unit" => L["Unit"],
        "decimalPlaces" => L["Decimal Places"],
        "arrayIndex" => L["Array Index"],
        "range" => L["Range"],
        "format" => L["Format"],
        "displayMode" => L["Display Mode"],
        "visualRepresentation" => L["Visual Representation"],
        "standards" => L["Standards"],
        _ => column
    };

    #endregion

    #region Metrics table

    private List<Metric> FilteredMetrics
    {
        get
        {
            // With no search text this returns the backing list itself, not a copy.
            if (string.IsNullOrWhiteSpace(_search)) return _metrics;

            // The query is trimmed, so "  kg " matches a unit of "kg".
            var query = _search.Trim();

            bool Match(string? value) =>
                value?.Contains(query, StringComparison.OrdinalIgnoreCase) == true;

            // A metric matches if any listed field contains the query, case-insensitively; the
            // data type is compared by its enum name, and any single name or standard can match.
            return _metrics.Where(m =>
                Match(m.MetricId) || Match(m.Category) ||
                (m.Names != null && m.Names.Values.Any(Match)) ||
                Match(m.Parent) || Match(m.DataType.ToString()) ||
                Match(m.Unit) || Match(m.MimeType) || Match(m.Range) ||
                Match(m.Format) ||
                (m.StandardCompliance != null && m.StandardCompliance.Any(Match)) ||
                Match(m.Notes)).ToList();
        }
    }

    private int Level(Metric metric) => MetricEditUtils.GetInheritanceLevel(metric, _metrics);

    /// <summary>
    /// Most columns show the effective value resolved through GetEffective over all metrics;
    /// category and parent are read straight from the metric. Missing values show as "-", except
    /// displayMode, which falls back to the enum's default value.
    /// </summary>
    private string CellValue(Metric metric, string column) => column switch
    {
        "names" => NamesCell(MetricEditUtils.GetEffective(metric, m => m.Names, _metrics)),
        "longNames" => NamesCell(MetricEditUtils.GetEffective(metric, m => m.LongNames, _metrics)),
        "category" => metric.Category,
        "parent" => metric.Parent ?? "-",
        "dataType" => MetricEditUtils.GetEffective(metric, m => (DataTypes?)m.DataType, _metrics) is { } d
            ? d.ToString().ToLowerInvariant() : "-",
        "mimeType" => MetricEditUtils.GetEffective(metric, m => m.MimeType, _metrics) ?? "-",
        "unit" => MetricEditUtils.GetEffective(metric, m => m.Unit, _metrics) ?? "-",
        "decimalPlaces" => MetricEditUtils.GetEffective(metric, m => m.DecimalPlaces, _metrics) is { } dp
            ? dp.ToString() : "-",
        "arrayIndex" => MetricEditUtils.GetEffective(metric, m => m.ArrayLocation, _metrics) is { } idx
            ? idx.ToString() : "-",
        "range" => MetricEditUtils.GetEffective(metric, m => m.Range, _metrics) ?? "-",
        "format" => MetricEditUtils.GetEffective(metric, m => m.Format, _metrics) ?? "-",
        "displayMode" => MetricEditUtils.GetEffective(metric, m => m.DisplayMode, _metrics).GetValueOrDefault().ToString().ToLowerInvariant(),
        "visualRepresentation" => MetricEditUtils.GetEffective(metric, m => m.VisualRepresentation, _metrics) ?? "-",
        "standards" => MetricEditUtils.GetEffective(metric, m => m.StandardCompliance, _metrics) is { } s && s.Length > 0
            ? string.Join(", ", s) : "-",
        _ => "-"
    };

    /// <summary>
    /// For {"de-DE":"Temperatur","en-US":"Temperature"} this returns "Temperature (2)"; en-US is
    /// preferred, then en-GB, then the first value in the dictionary.
    /// </summary>
    private static string NamesCell(Dictionary<string, string>? names)
    {
        if (names == null || names.Count == 0) return "-";

        var value = names.GetValueOrDefault("en-US") ?? names.GetValueOrDefault("en-GB") ?? names.Values.First();
        return names.Count > 1 ? $"{value} ({names.Count})" : value;
    }

    /// <summary>
    /// Category, parent and data type are never marked as inherited here, nor is any unknown
    /// column.
    /// </summary>
    private bool IsInheritedCell(Metric metric, string column) => column switch
    {
        "names" => MetricEditUtils.IsInherited(metric, m => m.Names, _metrics),
        "longNames" => MetricEditUtils.IsInherited(metric, m => m.LongNames, _metrics),
        "mimeType" => MetricEditUtils.IsInherited(metric, m => m.MimeType, _metrics),
        "unit" => MetricEditUtils.IsInherited(metric, m => m.Unit, _metrics),
        "decimalPlaces" => MetricEditUtils.IsInherited(metric, m => m.DecimalPlaces, _metrics),
        "arrayIndex" => MetricEditUtils.IsInherited(metric, m => m.ArrayLocation, _metrics),
        "range" => MetricEditUtils.IsInherited(metric, m => m.Range, _metrics),
        "format" => MetricEditUtils.IsInherited(metric, m => m.Format, _metrics),
        "displayMode" => MetricEditUtils.IsInherited(metric, m => m.DisplayMode, _metrics),
        "visualRepresentation" => MetricEditUtils.IsInherited(metric, m => m.VisualRepresentation, _metrics),
        "standards" => MetricEditUtils.IsInherited(metric, m => m.StandardCompliance, _metrics),
        _ => false
    };

    #endregion

    #region Validation toggles

    /// <summary>
    /// Ties a validation key and label to getter and setter closures over _validation.
    /// </summary>
    private record ValidationRule(string Key, string Label, Func<bool> Get, Action<bool> Set);

    /// <summary>
    /// Rebuilt on every access, but the closures all write to the same _validation instance, so
    /// toggled values persist.
    /// </summary>
    private List<ValidationRule> ValidationRules => new()
    {
        new("unit", L["Unit"], () => _validation.Unit, v => _validation.Unit = v),
        new("category", L["Category"], () => _validation.Category, v => _validation.Category = v),
        new("names", L["Names"], () => _validation.Names, v => _validation.Names = v),
        new("longNames", L["Long Names"], () => _validation.LongNames, v => _validation.LongNames = v),
        new("parent", L["Parent"], () => _validation.Parent, v => _validation.Parent = v),
        new("mimeType", L["MIME Type"], () => _validation.MimeType, v => _validation.MimeType = v),
        new("decimalPlaces", L["Decimal Places"], () => _validation.DecimalPlaces, v => _validation.DecimalPlaces = v),
        new("range", L["Range"], () => _validation.Range, v => _validation.Range = v),
        new("format", L["Format"], () => _validation.Format, v => _validation.Format = v),
        new("visualRepresentation", L["Visual Representation"], () => _validation.VisualRepresentation, v => _validation.VisualRepresentation = v),
        new("standards", L["Standards"], () => _validation.Standards, v => _validation.Standards = v),
        new("notes", L["Notes"], () => _validation.Notes, v => _validation.Notes = v),
    };

    #endregion

    #region Drag and drop

    /// <summary>
    /// Reordering is allowed only while no search filter is active.
    /// </summary>
    private bool CanReorder => string.IsNullOrWhiteSpace(_search);

    private void HandleDrop(Metric target)
    {
        // Any drop, accepted or not, ends the drag.
        if (!CanReorder || _dragId == null || _dragId == target.MetricId)
        {
            _dragId = null;
            return;
        }

        var dragged = _metrics.FirstOrDefault(m => m.MetricId == _dragId);
        _dragId = null;
        if (dragged == null) return;

        // The dragged metric moves together with all its descendants as one block.
        var blockIds = MetricEditUtils.GetDescendantIds(dragged.MetricId, _metrics);
        blockIds.Add(dragged.MetricId);

        // Dropping a block onto one of its own members is ignored, since the target would be
        // removed along with the block.
        if (blockIds.Contains(target.MetricId)) return;

        // The block keeps its members' existing relative order.
        var block = _metrics.Where(m => blockIds.Contains(m.MetricId)).ToList();
        _metrics.RemoveAll(m => blockIds.Contains(m.MetricId));

        // The index is taken after removal, so the block lands just before the target; for
        // [A,B,C,D], dragging A onto C gives [B,A,C,D].
        var index = _metrics.FindIndex(m => m.MetricId == target.MetricId);
        // If the target is gone, the block is appended at the end.
        if (index < 0) index = _metrics.Count;
        _metrics.InsertRange(index, block);
    }

    #endregion

    #region Metric dialog

    private async Task AddMetric()
    {
        // A null result means the dialog was cancelled, so nothing is added.
        var metric = await OpenMetricDialog(null);
        if (metric != null)
        {
            _metrics.Add(metric);
            StateHasChanged();
        }
    }

    private async Task EditMetric(Metric metric)
    {
        var edited = await OpenMetricDialog(metric);
        if (edited == null) return;

        // The original is found by its old id; if it is no longer in the list, the edit is
        // dropped.
        var index = _metrics.FindIndex(m => m.MetricId == metric.MetricId);
        if (index < 0) return;

        _metrics[index] = edited;

        // Update child references if renamed
        if (edited.MetricId != metric.MetricId)
        {
            // Direct children pointing to the old id are re-parented to the new id with a copied
            // record.
            for (int i = 0; i < _metrics.Count; i++)
            {
                if (_metrics[i].Parent == metric.MetricId)
                    _metrics[i] = _metrics[i] with { Parent = edited.MetricId };
            }
        }

        StateHasChanged();
    }

    private async Task<Metric?> OpenMetricDialog(Metric? existing)
    {
        // RunContinuationsAsynchronously keeps the code after the await from running inline when
        // the dialog sets the result.
        var completion = new TaskCompletionSource<Metric?>(TaskCreationOptions.RunContinuationsAsynchronously);

        // The dialog gets the live metric list and is expected to resolve completion with the new
        // or edited metric, or null.
        await CorDialog.Open<MetricDialog>(dialog =>
        {
            dialog.Existing = existing;
            dialog.AllMetrics = _metrics;
            dialog.Completion = completion;
        });

        return await completion.Task;
    }

    private async Task DeleteMetric(Metric metric)
    {
        var confirmed = await AlertService.ShowConfirm(
            L["Delete metric?"],
            L["\"{0}\" will be removed from this schema.", metric.MetricId],
            new AlertConfirmOptions { ConfirmButton = L["Delete"], CancelButton = L["Cancel"], Style = AlertStyle.Danger });

        if (!confirmed) return;

        // Removes every entry with this id.
        _metrics.RemoveAll(m => m.MetricId == metric.MetricId);
        StateHasChanged();
    }

    #endregion

    #region Save

    /// <summary>
    /// A built-in schema needs no name, because Save never overwrites its name; every schema needs
    /// at least one metric.
    /// </summary>
    private bool CanSave => _metrics.Count > 0 && (IsBuiltIn || !string.IsNullOrWhiteSpace(_name));

    private async Task Save()
    {
        if (_schema == null || !CanSave) return;

        if (!IsBuiltIn)
            _schema.Name = _name.Trim();

        // A blank version is saved as "1.0".
        _schema.Version = string.IsNullOrWhiteSpace(_version) ? "1.0" : _version.Trim();
        _schema.Metrics = _metrics.ToList();
        // Saving marks the schema as deliberately defined rather than a best guess.
        _schema.IsBestGuess = false;

        // An empty Identifier means the schema has never been stored; CreateSchema's returned
        // instance replaces _schema, so Completion receives it.
        if (string.IsNullOrEmpty(_schema.Identifier))
            _schema = await SchemaService.CreateSchema(_schema);
        else
            await SchemaService.UpdateSchema(_schema);

        // The flag is set before the window closes, so the Dispose that follows does not report a
        // cancel.
        _saved = true;
        Completion?.TrySetResult(_schema);
        await CloseWindow();
    }

    private async Task Cancel()
    {
        Completion?.TrySetResult(null);
        await CloseWindow();
    }

    public void Dispose()
    {
        // Closing the window any other way still resolves Completion with null, so an awaiting
        // caller is not left waiting; TrySetResult does nothing if it was already resolved.
        if (!_saved)
            Completion?.TrySetResult(null);
    }

    #endregion
}
