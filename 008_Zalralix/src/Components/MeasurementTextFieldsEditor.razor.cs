/*
 * Edits a measurement's name and comment in two local buffers and writes each field through the
 * measurement service on Enter or on blur. OnParametersSet reloads the buffers from Stored
 * whenever the measurement identifier changes. For the same measurement, it copies an outside
 * change into a field only while that field is unfocused, so typing is not overwritten. Save keeps
 * each written value in _saved, and Stored reads it there first, so a saved text counts as stored
 * before the parent passes new metadata.
 */
using CorUI.Services.Alert;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Components;

public class MeasurementTextFieldsEditor : ComponentBase
{
    private string _name = "";
    private string _comment = "";
    /// <summary>
    /// _loadedId is the identifier whose values were last copied into the buffers; _focused names
    /// the field holding focus, or null when neither does.
    /// </summary>
    private string? _loadedId, _focused;
    /// <summary>
    /// The stored values seen on the previous parameter pass; a difference from them marks a change
    /// made elsewhere.
    /// </summary>
    private string _storedName = "";
    private string _storedComment = "";
    private CompactMeasurement? _given;
    /// <summary>
    /// Values this editor has saved, keyed by field name. Stored reads them ahead of the
    /// measurement's metadata.
    /// </summary>
    private readonly Dictionary<string, string> _saved = new(StringComparer.Ordinal);

    [Inject]
    private IAlertService AlertService { get; set; } = default!;

    [Inject]
    private IMeasurementService MeasurementService { get; set; } = default!;

    [Inject]
    private IStringLocalizer<Global> L { get; set; } = default!;

    [Parameter,EditorRequired]
    public CompactMeasurement Measurement { get; set; } = default!;

    [Parameter]
    public string? BundleId { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0,"div");
        builder.AddAttribute(1,"class","text-fields");

        builder.OpenElement(2,"label");
        builder.OpenElement(3,"span");
        builder.AddContent(4,L["Name"].Value);
        builder.CloseElement();
        builder.OpenElement(5,"input");
        builder.AddAttribute(6,"value",_name);
        builder.AddAttribute(7,"placeholder",L["No name"].Value);
        // Typing only updates the buffer; nothing is written until Enter or blur triggers Save.
        builder.AddAttribute(8,"oninput",EventCallback.Factory.Create<ChangeEventArgs>(this,e => { _name = e.Value?.ToString() ?? ""; }));
        builder.AddAttribute(9,"onkeydown",EventCallback.Factory.Create<KeyboardEventArgs>(this,e => OnKey(e,MeasurementTextFields.Name)));
        builder.AddAttribute(10,"onfocus",EventCallback.Factory.Create<FocusEventArgs>(this,() => { _focused = MeasurementTextFields.Name; }));
        builder.AddAttribute(11,"onblur",EventCallback.Factory.Create<FocusEventArgs>(this,() => Leave(MeasurementTextFields.Name)));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(12,"label");
        builder.OpenElement(13,"span");
        builder.AddContent(14,L["Comment"].Value);
        builder.CloseElement();
        builder.OpenElement(15,"textarea");
        builder.AddAttribute(16,"rows","2");
        builder.AddAttribute(17,"placeholder",L["No comment"].Value);
        builder.AddAttribute(18,"value",_comment);
        builder.AddAttribute(19,"oninput",EventCallback.Factory.Create<ChangeEventArgs>(this,e => { _comment = e.Value?.ToString() ?? ""; }));
        builder.AddAttribute(20,"onkeydown",EventCallback.Factory.Create<KeyboardEventArgs>(this,e => OnKey(e,MeasurementTextFields.Comments)));
        builder.AddAttribute(21,"onfocus",EventCallback.Factory.Create<FocusEventArgs>(this,() => { _focused = MeasurementTextFields.Comments; }));
        builder.AddAttribute(22,"onblur",EventCallback.Factory.Create<FocusEventArgs>(this,() => Leave(MeasurementTextFields.Comments)));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // A different Measurement instance drops the saved cache, so Stored reads its metadata
        // again.
        if (!ReferenceEquals(Measurement,_given))
        {
            _given = Measurement;
            _saved.Clear();
        }

        var name = Stored(MeasurementTextFields.Name);
        var comment = Stored(MeasurementTextFields.Comments);

        // A new identifier overwrites both buffers, even a focused one.
        if (Measurement.Identifier != _loadedId)
        {
            _loadedId = Measurement.Identifier;
            _name = name;
            _comment = comment;
        }
        else
        {
            // For the same identifier, a field is refreshed only if its stored value changed and
            // it lacks focus. For example, saving the comment while typing in the name refreshes
            // the comment but leaves the name alone.
            if (name != _storedName && _focused != MeasurementTextFields.Name)
                _name = name;
            if (comment != _storedComment && _focused != MeasurementTextFields.Comments)
                _comment = comment;
        }

        _storedName = name;
        _storedComment = comment;
    }

    private async Task Leave(string field)
    {
        // The marker is cleared only if it still names this field, so a marker already set by the
        // other field survives.
        if (_focused == field)
            _focused = null;
        await Save(field);
    }

    /// <summary>
    /// Falls back from the saved cache to the metadata's string form, then to an empty string.
    /// </summary>
    private string Stored(string field) =>
        _saved.TryGetValue(field,out var saved) ? saved : Measurement.GetMetaFor(field)?.ToString() ?? "";

    private async Task OnKey(KeyboardEventArgs e,string field)
    {
        // Enter always saves the name. In the comment, Shift+Enter does not save and leaves the
        // keystroke to the textarea.
        if (e.Key == "Enter" && (!e.ShiftKey || field != MeasurementTextFields.Comments))
            await Save(field);
        else if (e.Key == "Escape")
        {
            // Escape reverts both buffers to their stored values, not only the field with the key
            // press.
            _name = Stored(MeasurementTextFields.Name);
            _comment = Stored(MeasurementTextFields.Comments);
        }
    }

    private async Task Save(string field)
    {
        // An explicit BundleId takes precedence over the measurement's own bundle id.
        var bundleId = BundleId ?? Measurement.MeasurementBundleId;
        var text = field == MeasurementTextFields.Name ? _name : _comment;
        // Nothing is written without both ids, or when the cleaned text equals the stored value.
        if (bundleId is null || Measurement.Identifier is null
            || string.Equals(MeasurementTextFields.Clean(field,text) ?? "",Stored(field),StringComparison.Ordinal))
            return;
        try
        {
            await MeasurementService.SetMeasurementText(bundleId,[Measurement.Identifier],field,text);
            // The cache is updated only after the call returns. On an exception the typed text
            // stays in the buffer, and a later Enter or blur tries again.
            _saved[field] = MeasurementTextFields.Clean(field,text) ?? "";
        }
        catch (Exception e)
        {
            await AlertService.ShowError(L["Error"],e.Message);
        }
    }
}
