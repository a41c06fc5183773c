/*
 * Shows an ellipsis menu listing the items of a cascaded toolbar overflow context, and renders
 * nothing when there are no items. Items with MenuContent become submenus, and the rest become
 * buttons that run the item's click. The component subscribes to the context's Changed event at
 * initialization, re-renders on each notification, and unsubscribes on dispose.
 */
using System;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CorUI.Controls.Toolbar
{
    public class ToolbarOverflowButton : ComponentBase, IDisposable
    {
        private const string ScopeAttribute = "b-l0j46s9ce1";

        [CascadingParameter] public ToolbarOverflowContext? Overflow { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var items = Overflow?.Items;
            // A null context or an empty list renders no wrapper at all, so no empty menu button
            // appears.
            if (items == null || items.Count == 0)
            {
                return;
            }

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "toolbar-overflow");
            builder.AddAttribute(2, ScopeAttribute);
            builder.OpenComponent<Menu>(3);
            builder.AddComponentParameter(4, "IconButton", true);
            builder.AddComponentParameter(5, "ButtonClass", "nav icon");
            builder.AddComponentParameter(6, "CloseOnClick", true);
            builder.AddAttribute(7, "MenuButton", (RenderFragment)(buttonBuilder =>
            {
                buttonBuilder.OpenComponent<LucideIcon>(8);
                buttonBuilder.AddComponentParameter(9, "Name", "ellipsis");
                buttonBuilder.CloseComponent();
            }));
            builder.AddAttribute(10, "MenuContent", (RenderFragment)(listBuilder =>
            {
                listBuilder.OpenElement(11, "div");
                listBuilder.AddAttribute(12, "class", "button-list");
                listBuilder.AddAttribute(13, ScopeAttribute);

                // Items are read again when the menu content renders. Because foreach gives each
                // iteration its own item variable, every button's lambda invokes its own item.
                foreach (var item in Overflow!.Items)
                {
                    // MenuContent takes precedence: such items open a submenu and get no click
                    // handler.
                    if (item.MenuContent != null)
                    {
                        listBuilder.OpenComponent<SubMenu>(14);
                        listBuilder.AddComponentParameter(15, "Icon", item.Icon);
                        listBuilder.AddComponentParameter(16, "Label", item.Label);
                        listBuilder.AddAttribute(17, "ChildContent", (RenderFragment)(subBuilder =>
                        {
                            subBuilder.AddContent(18, item.MenuContent);
                        }));
                        listBuilder.CloseComponent();
                    }
                    else
                    {
                        listBuilder.OpenElement(19, "button");
                        listBuilder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => item.InvokeClickAsync()));
                        listBuilder.AddAttribute(21, ScopeAttribute);
                        listBuilder.OpenComponent<LucideIcon>(22);
                        listBuilder.AddComponentParameter(23, "Name", item.Icon);
                        listBuilder.CloseComponent();
                        // Space between the icon and the label.
                        listBuilder.AddMarkupContent(24, " ");
                        listBuilder.OpenElement(25, "span");
                        listBuilder.AddAttribute(26, ScopeAttribute);
                        listBuilder.AddContent(27, item.Label);
                        listBuilder.CloseElement();
                        listBuilder.CloseElement();
                    }
                }

                listBuilder.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            if (Overflow != null)
            {
                // The subscription is made once, against the instance present at initialization,
                // and Dispose removes the same handler.
                Overflow.Changed += OnOverflowChanged;
            }
        }

        private void OnOverflowChanged()
        {
            // Changed may be raised outside the renderer's context, so the re-render is marshalled
            // through InvokeAsync; the returned task is discarded.
            _ = InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Without this, the context would keep calling into the component after disposal.
        /// </summary>
        public void Dispose()
        {
            if (Overflow != null)
            {
                Overflow.Changed -= OnOverflowChanged;
            }
        }
    }
}
