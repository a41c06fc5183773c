/*
 * Renders one measurement's value for one category as a table cell, shown either read-only or as
 * an inline combobox for editing. The only state the cell holds is the _editing flag. A click on
 * the cell sets it, and closing the combobox or picking a value clears it. All displayed data is
 * read through DataTableService on each render. A selection or a newly created instance is written
 * back through CategoryService.AssignToMeasurements. The read-only view shows the first available
 * of three things: the explicit assignment, the legacy text, or the inherited default.
 */
using CorUI.Controls;
using CorUI.Services.Alert;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.Categories;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Components.DataTable;

/// <summary>
/// The table cell for a category column. Reads the assignment from the current measurement and
/// writes through to it on selection, without any cell state.
/// </summary>
public class CategoryCell : ComponentBase
{
    [Inject] private IDataTableService DataTableService { get; set; } = null!;
    [Inject] private ICategoryService CategoryService { get; set; } = null!;
    [Inject] private IStringLocalizer<Global> L { get; set; } = null!;
    [Inject] private IAlertService AlertService { get; set; } = null!;

    [Parameter, EditorRequired] public CompactMeasurement Measurement { get; set; } = null!;
    [Parameter, EditorRequired] public CategoryDefinition Category { get; set; } = null!;

    /// <summary>
    /// Whether the combobox is shown. Every other cell shows its read-only state; clicking the
    /// cell opens the combobox in its place.
    /// </summary>
    private bool _editing;

    /// <summary>
    /// Recomputed through the service on every access rather than cached, so each render reflects
    /// the service's current data.
    /// </summary>
    private CategoryInstance? Assigned => DataTableService.GetAssignedInstance(Measurement, Category);
    private CategoryInstance? Default => DataTableService.GetBundleDefaultInstance(Category);

    /// <summary>
    /// An explicit assignment that deviates from the table default is worth a discreet warning.
    /// </summary>
    private bool DiffersFromDefault => Assigned is not null && Default is not null && Assigned.Identifier != Default.Identifier;

    /// <summary>
    /// A pre-existing value under the imported category that was never interpreted. Shown
    /// read-only so that no data is lost before someone assigns the value manually.
    /// </summary>
    private string? LegacyText => Assigned is null
        ? Measurement.GetMetaFor(CategoryFields.MetaFieldKey(Category))?.ToString()
        : null;

    /// <summary>
    /// The options the combobox offers: always the instances of this category. Archived ones
    /// only when the current value refers to them.
    /// </summary>
    private List<CategoryInstance> SelectableInstances
    {
        get
        {
            // Archived instances are kept only when they match the current assignment, so an
            // existing value can still be shown and selected.
            var candidates = DataTableService.CategoryInstances
                .Where(instance => instance.CategoryId == Category.Identifier
                                   && (!instance.IsArchived || instance.Identifier == Assigned?.Identifier));

            // For numeric categories, instances sort by parsed value, and those yielding null go
            // last through double.MaxValue. For example, names "10", "2" and "n/a" order as 2, 10,
            // n/a. OrderBy is stable, so the unparsed ones keep their source order.
            return Category.IsNumeric
                ? candidates.OrderBy(instance => CategoryRules.NumericValue(instance.Name) ?? double.MaxValue).ToList()
                : candidates.ToList();
        }
    }

    /// <summary>
    /// When the category disallows creating instances, the default, empty callback is passed to the
    /// combobox instead.
    /// </summary>
    private EventCallback<string> CreateCallback => CategoryRules.AllowsCreatingInstances(Category)
        ? EventCallback.Factory.Create<string>(this, name => OnCreateRequested(name))
        : default;

    private string ChipStyle(CategoryInstance instance)
    {
        // The instance color falls back to the category color, then is mixed with transparency:
        // 18% for the background and 45% for the border.
        var base_color = instance.Color ?? Category.Color;
        return $"background: color-mix(in srgb, {base_color} 18%, transparent); border-color: color-mix(in srgb, {base_color} 45%, transparent)";
    }

    /// <summary>
    /// A raster managed by another application remains visible here but is not editable;
    /// the state is communicated via CSS.
    /// </summary>
    private bool IsReadOnly => DataTableService.Bundle?.ManagedBy != null;

    private void StartEdit()
    {
        // Managed bundles never enter edit mode, so the combobox cannot open for them.
        if (IsReadOnly)
            return;

        _editing = true;
    }

    private void StopEdit() => _editing = false;

    private async Task OnValueChanged(CategoryInstance? instance)
    {
        // Edit mode closes before the guard below, so the combobox disappears even when nothing
        // can be saved.
        _editing = false;

        // Without a bundle or a measurement identifier there is nothing to address, and the
        // selection is silently dropped.
        if (DataTableService.Bundle is null || Measurement.Identifier is null)
            return;

        // A single-element identifier list reuses the bulk assignment call. A cleared selection
        // passes a null instance identifier.
        await CategoryService.AssignToMeasurements(DataTableService.Bundle, [Measurement.Identifier], Category.Identifier, instance?.Identifier);
    }

    private async Task OnCreateRequested(string name)
    {
        CategoryInstance instance;
        try
        {
            // Creation failures are reported as an alert. _editing is left unchanged, so the
            // combobox stays open for another attempt.
            instance = await CategoryService.GetOrCreateInstanceByName(Category.Identifier, name);
        }
        catch (Exception ex)
        {
            await AlertService.ShowError(L["Not possible"], UserMessages.For(ex, L));
            return;
        }

        // A created or found instance goes through the same assignment path as a normal selection.
        await OnValueChanged(instance);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_editing)
        {
            // Sequence numbers 0–15 belong to this branch and 16–37 to the read-only branch, so
            // the two layouts never share a sequence slot during diffing.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "cell category-cell editing");
            // Stopping propagation keeps clicks and context-menu events inside the combobox from
            // reaching handlers on enclosing elements.
            builder.AddEventStopPropagationAttribute(2, "onclick", true);
            builder.AddEventStopPropagationAttribute(3, "oncontextmenu", true);
            builder.OpenComponent<Combobox<CategoryInstance>>(4);
            builder.AddComponentParameter(5, "Items", (IEnumerable<CategoryInstance>)SelectableInstances);
            builder.AddComponentParameter(6, "TextSelector", new Func<CategoryInstance, string>(instance => instance.Name));
            builder.AddComponentParameter(7, "Value", Assigned);
            builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<CategoryInstance?>(this, OnValueChanged));
            // Items are matched by Identifier, so the current value is recognised even when it is
            // a different object instance than the list entry.
            builder.AddComponentParameter(9, "KeySelector", new Func<CategoryInstance, object?>(instance => instance?.Identifier));
            builder.AddComponentParameter(10, "OnCreateRequested", CreateCallback);
            builder.AddComponentParameter(11, "CreateLabel", L["Create"].Value);
            builder.AddComponentParameter(12, "ClearTitle", L["Remove assignment"].Value);
            builder.AddComponentParameter(13, "AutoFocus", true);
            // Closing the combobox without a selection returns the cell to its read-only view.
            builder.AddComponentParameter(14, "Closed", EventCallback.Factory.Create(this, StopEdit));
            builder.AddComponentParameter(15, "Class", "category-combobox");
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "cell category-cell " + (IsReadOnly ? "read-only" : null));
        // Clicking the read-only cell calls StartEdit, which does nothing for read-only bundles.
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartEdit));
        builder.AddEventStopPropagationAttribute(19, "onclick", true);

        if (Assigned is { } assigned)
        {
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "chip");
            builder.AddAttribute(22, "style", ChipStyle(assigned));
            builder.AddContent(23, assigned.Name);
            builder.CloseElement();

            if (DiffersFromDefault)
            {
                builder.OpenElement(24, "span");
                builder.AddAttribute(25, "class", "default-hint");
                // Default is non-null here because DiffersFromDefault already required it.
                builder.AddAttribute(26, "title", L["Differs from the table default \"{0}\"", Default!.Name].Value);
                builder.OpenComponent<LucideIcon>(27);
                builder.AddComponentParameter(28, "Name", "circle-alert");
                builder.AddComponentParameter(29, "Size", 12);
                builder.CloseComponent();
                builder.CloseElement();
            }
        }
        else if (LegacyText is { } legacy)
        {
            // Legacy text appears only when no instance is assigned, and it takes precedence over
            // the inherited default.
            builder.OpenElement(30, "span");
            builder.AddAttribute(31, "class", "legacy");
            builder.AddContent(32, legacy);
            builder.CloseElement();
        }
        else if (Default is { } inherited)
        {
            // The default is displayed only when there is neither an assignment nor legacy text.
            // It is styled as inherited so it is not mistaken for an explicit value.
            builder.OpenElement(33, "span");
            builder.AddAttribute(34, "class", "chip inherited");
            builder.AddAttribute(35, "style", ChipStyle(inherited));
            builder.AddAttribute(36, "title", L["Default applies to all rows without an own assignment."].Value);
            builder.AddContent(37, inherited.Name);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
