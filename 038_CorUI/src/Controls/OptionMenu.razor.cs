/*
 * Renders a dropdown picker whose trigger shows the current Value and a chevron icon. When
 * enabled, it hands the trigger and a listbox of Items to a Menu component. Clicking an option
 * stores it in Value and raises ValueChanged. Selection is matched by comparing keys from
 * KeySelector, or the values themselves when no selector is set. When Disabled, a plain disabled
 * button that looks the same replaces the Menu, so no options can open.
 */
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CorUI.Controls;

public class OptionMenu<TValue> : ComponentBase
{
    [Parameter]
    public TValue? Value { get; set; }

    [Parameter]
    public EventCallback<TValue?> ValueChanged { get; set; }

    [Parameter]
    public IEnumerable<TValue> Items { get; set; } = Array.Empty<TValue>();

    [Parameter]
    public RenderFragment<TValue>? ItemTemplate { get; set; }

    [Parameter]
    public RenderFragment<TValue>? SelectedTemplate { get; set; }

    [Parameter]
    public Func<TValue?, object?>? KeySelector { get; set; }

    [Parameter]
    public string Class { get; set; } = "";

    [Parameter]
    public string ButtonClass { get; set; } = "";

    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>
    /// Without a KeySelector, or when it returns null, the value itself is the key. With
    /// KeySelector = x =&gt; x.Id, two distinct instances sharing Id 5 both yield key 5 and count
    /// as the same choice.
    /// </summary>
    private object? KeyOf(TValue? value)
        => KeySelector?.Invoke(value) ?? value;

    /// <summary>
    /// Uses static object.Equals, so two null keys match, and reference types without an equality
    /// override only match the same instance.
    /// </summary>
    private bool IsSelected(TValue item)
        => Equals(KeyOf(item), KeyOf(Value));

    /// <summary>
    /// The fallback writes the item's ToString text; a null item adds a null string, which renders
    /// nothing.
    /// </summary>
    private RenderFragment ItemContent(TValue item)
        => ItemTemplate == null
            ? builder => builder.AddContent(0, item?.ToString())
            : ItemTemplate(item);

    /// <summary>
    /// Value is passed to SelectedTemplate even when it is null or default, so a custom template
    /// must handle that case itself.
    /// </summary>
    private RenderFragment SelectedContent()
        => SelectedTemplate == null
            ? builder => builder.AddContent(0, Value?.ToString())
            : SelectedTemplate(Value!);

    private Task Select(TValue item)
    {
        // Value is updated locally before the callback, so this component's own re-render already
        // shows the new choice; a different value passed in by the parent on its next render
        // replaces it.
        Value = item;
        return ValueChanged.InvokeAsync(item);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "option-menu " + Class);

        if(Disabled)
        {
            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "type", "button");
            builder.AddAttribute(4, "class", "option-menu-trigger " + ButtonClass);
            builder.AddAttribute(5, "disabled", true);
            builder.OpenElement(6, "span");
            builder.AddContent(7, SelectedContent());
            builder.CloseElement();
            builder.OpenComponent<LucideIcon>(8);
            builder.AddComponentParameter(9, "Name", "chevrons-up-down");
            builder.AddComponentParameter(10, "Size", 14);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<Menu>(11);
            builder.AddComponentParameter(12, "ButtonClass", "option-menu-trigger " + ButtonClass);
            // The trigger fragment starts its own sequence numbers at 0 because it builds a
            // separate render tree from the outer builder.
            builder.AddComponentParameter(13, "MenuButton", (RenderFragment)(buttonBuilder =>
            {
                buttonBuilder.OpenElement(0, "span");
                buttonBuilder.AddContent(1, SelectedContent());
                buttonBuilder.CloseElement();
                buttonBuilder.OpenComponent<LucideIcon>(2);
                buttonBuilder.AddComponentParameter(3, "Name", "chevrons-up-down");
                buttonBuilder.AddComponentParameter(4, "Size", 14);
                buttonBuilder.CloseComponent();
            }));
            builder.AddComponentParameter(14, "MenuContent", (RenderFragment)(contentBuilder =>
            {
                contentBuilder.OpenElement(0, "div");
                contentBuilder.AddAttribute(1, "class", "option-menu-options");
                contentBuilder.AddAttribute(2, "role", "listbox");

                foreach(var item in Items)
                {
                    // Computed once per item and reused for the selected class, aria-selected and
                    // the check icon, so all three always agree.
                    var selected = IsSelected(item);

                    contentBuilder.OpenElement(3, "button");
                    contentBuilder.AddAttribute(4, "type", "button");
                    contentBuilder.AddAttribute(5, "class", "option-menu-option " + (selected ? "selected" : ""));
                    contentBuilder.AddAttribute(6, "role", "option");
                    contentBuilder.AddAttribute(7, "aria-selected", selected ? "true" : "false");
                    // The foreach variable is fresh on each pass, so each option's lambda selects
                    // its own item rather than the last one.
                    contentBuilder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(item)));
                    contentBuilder.OpenElement(9, "span");
                    contentBuilder.AddContent(10, ItemContent(item));
                    contentBuilder.CloseElement();

                    if(selected)
                    {
                        contentBuilder.OpenComponent<LucideIcon>(11);
                        contentBuilder.AddComponentParameter(12, "Name", "check");
                        contentBuilder.AddComponentParameter(13, "Size", 16);
                        contentBuilder.CloseComponent();
                    }

                    contentBuilder.CloseElement();
                }

                contentBuilder.CloseElement();
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }
}
