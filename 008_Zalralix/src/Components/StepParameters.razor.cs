/*
 * Builds a form that edits the settings of whatever object is passed as Target, with one row of
 * controls per group returned by StepParameterModel.Rows and one control per descriptor in a row.
 * Each descriptor picks its control: a caller-supplied custom editor, a repeating list of nested
 * items, or a built-in editor chosen by its Editor kind. Every edit writes straight into Target
 * through the descriptor (SetValue, SetFromText, SetLayerName) and then raises OnChanged so the
 * owner can re-render. Repeating lists nest another StepParameters per item, and changes in those
 * nested editors raise the same OnChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CorUI.Controls;
using CorUI.Services;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.ImageLab;
using Zalralix.Services.ImageLab.Parameters;

namespace Zalralix.Components;

/// <summary>
/// Generic per-step parameter editor. Renders one control per <see cref="StepParameterDescriptor"/>
/// reported by <see cref="StepParameterModel"/>, row by row.
/// </summary>
public class StepParameters : ComponentBase
{
    [Inject] private IStringLocalizer<Global> L { get; set; } = null!;
    [Inject] private IFilePickerService FilePicker { get; set; } = null!;

    /// <summary>The loosely-typed service whose public settings members should be edited.</summary>
    [Parameter, EditorRequired] public object Target { get; set; } = null!;

    /// <summary>Raised after a value is set so the owning step configurator can re-render.</summary>
    [Parameter] public EventCallback OnChanged { get; set; }

    /// <summary>Renders the editor for a <see cref="StepParameterDescriptor"/> that declares a
    /// <c>CustomEditor</c>; the owning step supplies it (receiving the target, the descriptor and
    /// the change callback).</summary>
    [Parameter] public RenderFragment<StepCustomEditorContext>? CustomEditor { get; set; }

    /// <summary>The lists an image-typed parameter can reference. Optional: when absent the
    /// selector keeps only the current assignment selectable.</summary>
    [Parameter] public LayerStack? Stack { get; set; }

    /// <summary>Choice for an image-typed parameter. <c>Name</c> is <c>null</c> for automatic
    /// resolution.</summary>
    public sealed record LayerChoice(string? Name);

    /// <summary>
    /// Assignable targets for an image-typed parameter: automatic resolution plus every layer of a
    /// list the parameter may reference. The current assignment is kept even when no longer
    /// assignable so it is never silently dropped.
    /// </summary>
    private List<LayerChoice> LayerChoices(StepParameterDescriptor parameter)
    {
        // The automatic entry (Name null) always comes first, so the list is never empty, even
        // without a Stack.
        List<LayerChoice> choices = new() { new(null) };
        if (Stack != null)
        {
            // Only layers whose kind the descriptor accepts are offered, in the order OfKind
            // returns them.
            choices.AddRange(Stack.OfKind(parameter.LayerKinds).Select(layer => new LayerChoice(layer.Name)));
        }
        // Example: Stack yields layers "A" and "B" and the target currently names "C", so the
        // result is [automatic, A, B, C]; with no Stack and no current name it is just
        // [automatic].
        string? current = parameter.AsLayerName(Target);
        // Being a record, LayerChoice compares by Name, so a current name already in the list is
        // not added twice.
        if (current != null && choices.All(choice => choice.Name != current))
        {
            choices.Add(new(current));
        }
        return choices;
    }

    /// <summary>
    /// A null choice or a null Name both show the localized "Automatic" text.
    /// </summary>
    private string LayerChoiceLabel(LayerChoice? choice)
        => choice?.Name ?? L["Automatic"];

    private async Task SetLayer(StepParameterDescriptor parameter, LayerChoice choice)
    {
        // A null choice is written as a null name, the same as picking automatic.
        parameter.SetLayerName(Target, choice?.Name);
        await OnChanged.InvokeAsync();
    }

    /// <summary>Label, including the unit suffix when the parameter declares one.</summary>
    private string Label(StepParameterDescriptor parameter)
        => parameter.Unit is { Length: > 0 } unit
            ? $"{L[parameter.Label]} [{unit}]"
            : L[parameter.Label].Value;

    /// <summary>Tooltip text for the parameter's editor, <c>null</c> when there is none.</summary>
    private string? Hint(StepParameterDescriptor parameter)
        => parameter.Description is { Length: > 0 } description ? L[description].Value : null;

    /// <summary>Localized label of a choice value, translating the enum value's own name as well
    /// as any label declared on its type.</summary>
    private string ChoiceLabel(object? value)
        => value == null ? "" : L[StepMetadata.ChoiceLabel(value)].Value;

    /// <summary>Invariant-culture text of a bound number, empty when there is none; it is
    /// carried onto the matching <c>min</c>/<c>max</c>/<c>step</c> attribute of an editor.</summary>
    private static string? Number(double? value)
        => value?.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The chosen absolute path, shown as a bare file name.</summary>
    private string FileName(StepParameterDescriptor parameter)
    {
        // An empty path shows the localized "None"; otherwise only the last segment is shown, e.g.
        // "C:\img\mask.png" becomes "mask.png", while the full path goes into the tooltip.
        string value = parameter.AsText(Target);
        return value.Length == 0 ? (string)L["None"] : Path.GetFileName(value);
    }

    private async Task Set(StepParameterDescriptor parameter, object? value)
    {
        parameter.SetValue(Target, value);
        await OnChanged.InvokeAsync();
    }

    private async Task SetText(StepParameterDescriptor parameter, ChangeEventArgs args)
    {
        // The raw text from the input is handed to the descriptor to convert; a null event value
        // is passed on as null.
        parameter.SetFromText(Target, args.Value?.ToString());
        await OnChanged.InvokeAsync();
    }

    /// <summary>Opens the native file picker and applies the chosen path to the parameter.</summary>
    private async Task PickFile(StepParameterDescriptor parameter)
    {
        // A declared filter such as "*.png" becomes "Files|*.png"; with none, every file is
        // allowed.
        string filter = parameter.FileFilter is { Length: > 0 } custom
            ? "Files|" + custom
            : "All files|*.*";

        IReadOnlyList<string> picked = await FilePicker.PickFilesAsync(new FilePickerOptions
        {
            Title = L["Choose file..."],
            Filter = filter,
        });
        // Returning here also skips OnChanged, so a cancelled dialog causes no re-render of the
        // owner.
        if (picked.Count == 0) return; // cancelled: keep the current value

        // Only the first picked path is used, even if the picker returned several.
        parameter.SetValue(Target, picked[0]);
        await OnChanged.InvokeAsync();
    }

    /// <summary>Adds a default item to a repeating parameter list.</summary>
    private async Task AddItem(StepParameterList list)
    {
        // The new item comes from the list's own factory and is added to the live collection on
        // Target, so the next render shows it with its own nested editor.
        list.Items(Target).Add(list.CreateItem());
        await OnChanged.InvokeAsync();
    }

    /// <summary>Removes an item of a repeating parameter list.</summary>
    private async Task RemoveItem(StepParameterList list, object item)
    {
        // The item is removed by reference from the live collection.
        list.Items(Target).Remove(item);
        await OnChanged.InvokeAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        foreach (List<StepParameterDescriptor> row in StepParameterModel.Rows(Target))
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "param-row");
            // A row holding more than one descriptor gives each control the "half" class, e.g. two
            // parameters side by side; a single-parameter row spans "full".
            string width = row.Count > 1 ? "half" : "full";

            foreach (StepParameterDescriptor parameter in row)
            {
                if (parameter.CustomEditor != null)
                {
                    // A descriptor that asks for a custom editor renders nothing at all when the
                    // owner supplies no CustomEditor fragment.
                    if (CustomEditor == null) continue;
                    builder.OpenElement(2, "div");
                    builder.AddAttribute(3, "class", "param-custom " + width);
                    // The fragment receives the target, the descriptor's custom editor value, the
                    // descriptor and OnChanged, so the custom UI can write values and trigger the
                    // same re-render.
                    builder.AddContent(4, CustomEditor(new StepCustomEditorContext(Target, parameter.CustomEditor, parameter, OnChanged)));
                    builder.CloseElement();
                    continue;
                }

                // Lists take priority over Editor: a descriptor with a List is drawn as a
                // repeating block regardless of its editor kind.
                if (parameter.List is StepParameterList list)
                {
                    RenderList(builder, parameter, list, width);
                    continue;
                }

                switch (parameter.Editor)
                {
                    case StepParameterEditor.Toggle:
                        OpenField(builder, parameter, width);
                        builder.OpenComponent<Toggle>(10);
                        builder.AddComponentParameter(11, "Checked", parameter.AsBool(Target));
                        builder.AddComponentParameter(12, "CheckedChanged",
                            EventCallback.Factory.Create<bool>(this, value => Set(parameter, value)));
                        builder.CloseComponent();
                        // The second CloseElement closes the label opened by OpenField; every case
                        // below follows this pairing.
                        builder.CloseElement();
                        break;

                    case StepParameterEditor.Choice:
                        OpenField(builder, parameter, width);
                        // Choices is cast to IEnumerable<object> so the shared generic menu can be
                        // used with T = object, labelled through ChoiceLabel.
                        RenderMenu(builder, (IEnumerable<object>)parameter.Choices, parameter.GetValue(Target),
                            EventCallback.Factory.Create<object>(this, value => Set(parameter, value)), ChoiceLabel);
                        builder.CloseElement();
                        break;

                    case StepParameterEditor.Layer:
                        OpenField(builder, parameter, width);
                        // The selected value is a new LayerChoice built from the current name;
                        // record equality makes it equal to the matching entry of LayerChoices.
                        RenderMenu(builder, LayerChoices(parameter), new LayerChoice(parameter.AsLayerName(Target)),
                            EventCallback.Factory.Create<LayerChoice>(this, value => SetLayer(parameter, value)), LayerChoiceLabel);
                        builder.CloseElement();
                        break;

                    case StepParameterEditor.Color:
                        OpenField(builder, parameter, width);
                        builder.OpenElement(20, "input");
                        builder.AddAttribute(21, "type", "color");
                        builder.AddAttribute(22, "value", parameter.AsText(Target));
                        builder.AddAttribute(23, "onchange",
                            EventCallback.Factory.Create<ChangeEventArgs>(this, args => SetText(parameter, args)));
                        builder.CloseElement();
                        builder.CloseElement();
                        break;

                    case StepParameterEditor.Text:
                        OpenField(builder, parameter, width);
                        builder.OpenElement(30, "input");
                        builder.AddAttribute(31, "type", "text");
                        builder.AddAttribute(32, "class", "text");
                        builder.AddAttribute(33, "placeholder", parameter.Placeholder);
                        builder.AddAttribute(34, "value", parameter.AsText(Target));
                        builder.AddAttribute(35, "onchange",
                            EventCallback.Factory.Create<ChangeEventArgs>(this, args => SetText(parameter, args)));
                        builder.CloseElement();
                        builder.CloseElement();
                        break;

                    case StepParameterEditor.File:
                        OpenField(builder, parameter, width);
                        builder.OpenElement(40, "span");
                        builder.AddAttribute(41, "class", "file-value");
                        builder.OpenElement(42, "span");
                        builder.AddAttribute(43, "class", "file-name");
                        // The tooltip holds the full stored path while the visible text is just
                        // the file name.
                        builder.AddAttribute(44, "title", parameter.AsText(Target));
                        builder.AddContent(45, FileName(parameter));
                        builder.CloseElement();
                        builder.OpenElement(46, "button");
                        builder.AddAttribute(47, "class", "icon tiny");
                        builder.AddAttribute(48, "title", (string)L["Choose file..."]);
                        builder.AddAttribute(49, "onclick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, () => PickFile(parameter)));
                        RenderIcon(builder, "folder-open");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                        break;

                    case StepParameterEditor.Slider:
                        OpenField(builder, parameter, width);
                        builder.OpenElement(50, "span");
                        builder.AddAttribute(51, "class", "slider-value");
                        // The range input commits through onchange, and the span after it prints
                        // the current value as text beside the slider.
                        builder.OpenElement(52, "input");
                        builder.AddAttribute(53, "type", "range");
                        builder.AddAttribute(54, "min", Number(parameter.Min));
                        builder.AddAttribute(55, "max", Number(parameter.Max));
                        builder.AddAttribute(56, "step", Number(parameter.Step));
                        builder.AddAttribute(57, "value", parameter.AsText(Target));
                        // Sliders and number boxes both go through SetText, so the descriptor
                        // converts the posted string into its own value type.
                        builder.AddAttribute(58, "onchange",
                            EventCallback.Factory.Create<ChangeEventArgs>(this, args => SetText(parameter, args)));
                        builder.CloseElement();
                        builder.OpenElement(59, "span");
                        builder.AddAttribute(60, "class", "value");
                        builder.AddContent(61, parameter.AsText(Target));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                        break;

                    default:
                        OpenField(builder, parameter, width);
                        // Any editor kind not matched above falls back to a numeric input with the
                        // same bounds as the slider.
                        builder.OpenElement(70, "input");
                        builder.AddAttribute(71, "type", "number");
                        builder.AddAttribute(72, "min", Number(parameter.Min));
                        builder.AddAttribute(73, "max", Number(parameter.Max));
                        builder.AddAttribute(74, "step", Number(parameter.Step));
                        builder.AddAttribute(75, "placeholder", parameter.Placeholder);
                        builder.AddAttribute(76, "value", parameter.AsText(Target));
                        builder.AddAttribute(77, "onchange",
                            EventCallback.Factory.Create<ChangeEventArgs>(this, args => SetText(parameter, args)));
                        builder.CloseElement();
                        builder.CloseElement();
                        break;
                }
            }

            // Closes the row div opened for this group of descriptors.
            builder.CloseElement();
        }
    }

    /// <summary>Opens the labelled wrapper of a single editor; the caller closes it.</summary>
    private void OpenField(RenderTreeBuilder builder, StepParameterDescriptor parameter, string width)
    {
        // The label wraps both the caption span and the editor the caller adds next, so clicking
        // the caption targets the control.
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "param " + width);
        // Hint returns null when there is no description.
        builder.AddAttribute(2, "title", Hint(parameter));
        builder.OpenElement(3, "span");
        builder.AddContent(4, Label(parameter));
        builder.CloseElement();
    }

    /// <summary>Drop-down of choices, labelled the same way in the list and when selected.</summary>
    private static void RenderMenu<T>(RenderTreeBuilder builder, IEnumerable<T> items, T value,
        EventCallback<T> changed, Func<T, string> label)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "menu-holder");
        builder.OpenComponent<OptionMenu<T>>(2);
        builder.AddComponentParameter(3, "Items", items);
        builder.AddComponentParameter(4, "Value", value);
        builder.AddComponentParameter(5, "ValueChanged", changed);
        // Item and selected templates share the same label function, so an entry reads the same in
        // the open list and when chosen.
        builder.AddComponentParameter(6, "ItemTemplate",
            (RenderFragment<T>)(context => inner => inner.AddContent(7, label(context))));
        builder.AddComponentParameter(8, "SelectedTemplate",
            (RenderFragment<T>)(context => inner => inner.AddContent(9, label(context))));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private static void RenderIcon(RenderTreeBuilder builder, string name)
    {
        // All icons are drawn at size 14.
        builder.OpenComponent<LucideIcon>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.AddComponentParameter(2, "Size", 14);
        builder.CloseComponent();
    }

    /// <summary>A repeating parameter list: each item is edited by a nested editor.</summary>
    private void RenderList(RenderTreeBuilder builder, StepParameterDescriptor parameter, StepParameterList list, string width)
    {
        // The list block takes the row's width class, and its caption uses the plain localized
        // label without the unit suffix.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "param-list " + width);
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "param-list-label");
        builder.AddContent(4, (string)L[parameter.Label]);
        builder.CloseElement();

        // Items are read from Target on each pass rather than cached, so the count and items
        // reflect the collection as it is during this render.
        for (int i = 0; i < list.Items(Target).Count; i++)
        {
            object item = list.Items(Target)[i];
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "param-item");
            // Keying by the item object lets Blazor keep each nested editor tied to its own item
            // when an earlier item is removed.
            builder.SetKey(item);

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "param-item-head");
            builder.OpenElement(9, "span");
            builder.AddContent(10, list.ItemTitle(item, i));
            builder.CloseElement();
            // The remove button is drawn only when the list allows removal; the title text comes
            // from ItemTitle with the item and its zero-based index.
            if (list.AllowRemove)
            {
                builder.OpenElement(11, "button");
                builder.AddAttribute(12, "class", "icon tiny");
                builder.AddAttribute(13, "title", (string)L["Remove"]);
                builder.AddAttribute(14, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveItem(list, item)));
                RenderIcon(builder, "x");
                builder.CloseElement();
            }
            builder.CloseElement();

            // Each item gets its own nested StepParameters with the item as Target; CustomEditor
            // is passed down but Stack is not, so a nested layer selector offers only automatic
            // plus the current assignment.
            builder.OpenComponent<StepParameters>(15);
            builder.AddComponentParameter(16, "Target", item);
            // Wrapping OnChanged with this component as receiver makes a change inside a nested
            // item raise the same callback the owner gave this editor.
            builder.AddComponentParameter(17, "OnChanged", EventCallback.Factory.Create(this, OnChanged));
            builder.AddComponentParameter(18, "CustomEditor", CustomEditor);
            builder.CloseComponent();

            builder.CloseElement();
        }

        // MaxItems of 0 means no limit; e.g. with MaxItems 3 and three items the add button
        // disappears until one is removed.
        if (list.AllowAdd && (list.MaxItems == 0 || list.Items(Target).Count < list.MaxItems))
        {
            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "class", "add-item");
            builder.AddAttribute(21, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => AddItem(list)));
            RenderIcon(builder, "plus");
            builder.AddContent(22, " ");
            builder.AddContent(23, (string)L[list.AddLabel]);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
