/*
 * Builds the page's custom step editors in code with a RenderTreeBuilder instead of Razor markup.
 * The StepCustomEditor fragment looks at the context key and the target step's type. For "script"
 * it shows a button that opens the script editor. For "particle-color-classes" it shows an
 * editable list of the step's color classes. Each edit changes the step or class object in place
 * and then awaits RunPipeline. The helper methods below emit the captions, number inputs and
 * icons, and every element gets the scope attribute so the component's scoped CSS still matches
 * it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Zalralix.Components;
using Zalralix.Components.Ai;
using Zalralix.Services;
using Zalralix.Services.ImageLab.Steps;
using System;
using System.Globalization;
using System.Threading.Tasks;
using InfiniLore.Lucide;

namespace Zalralix.Pages
{
    public partial class ImageLab : ZalralixWindow, IAsyncDisposable
    {
        /// <summary>
        /// Added to each element below as a valueless attribute, so the component's isolated
        /// stylesheet selectors apply to markup that is built in code.
        /// </summary>
        private const string ScopeAttribute = "b-ckmgkzbfyy";

        /// <summary>
        /// Renders nothing for an unknown key, or when the target does not match the type that key
        /// expects.
        /// </summary>
        private RenderFragment<StepCustomEditorContext> StepCustomEditor => context => builder =>
        {
            switch (context.Key)
            {
                case "script":
                    // The AI pattern is tested first, so a target that matches both patterns gets
                    // the AI button and not the plain edit button.
                    if (context.Target is AiGeneratedScriptStep aiStep)
                    {
                        builder.OpenComponent<AiButton>(0);
                        builder.AddComponentParameter(1, "Size", AiButton.AiButtonSize.Small);
                        builder.AddComponentParameter(2, "Label", L["Generate with AI..."].Value);
                        // Passing this as the receiver makes the component re-render after the
                        // callback finishes.
                        builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create(this, () => OpenScriptEditor(aiStep)));
                        builder.CloseComponent();
                    }
                    else if (context.Target is CSharpScriptStep scriptStep)
                    {
                        builder.OpenElement(4, "button");
                        builder.AddAttribute(5, "class", "add-class");
                        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenScriptEditor(scriptStep)));
                        // Sequence numbers in each branch are distinct constants, because Blazor
                        // diffs frames by sequence and needs stable numbers.
                        builder.AddAttribute(7, ScopeAttribute);
                        RenderIcon(builder, "code");
                        builder.AddContent(8, " ");
                        builder.AddContent(9, L["Edit script..."].Value);
                        builder.CloseElement();
                    }
                    break;

                case "particle-color-classes":
                    if (context.Target is ParticleCountStep particleStep)
                    {
                        RenderColorClasses(builder, particleStep);
                    }
                    break;
            }
        };

        /// <summary>
        /// Writes one block per color class: a header row with color, name, pick and remove
        /// controls, then a grid of HSV and size bounds. An add button always follows the blocks,
        /// so an empty list still shows it.
        /// </summary>
        private void RenderColorClasses(RenderTreeBuilder builder, ParticleCountStep step)
        {
            foreach (ParticleColorClass cls in step.ColorClasses)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "color-class");
                builder.AddAttribute(2, ScopeAttribute);
                // Keys the block on the class object itself. When a class is removed from the
                // middle, Blazor then drops that class's DOM and keeps the others; without the
                // key, input values could slide onto the neighbouring class.
                builder.SetKey(cls);

                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "color-class-head");
                builder.AddAttribute(5, ScopeAttribute);

                builder.OpenElement(6, "input");
                builder.AddAttribute(7, "type", "color");
                builder.AddAttribute(8, "value", cls.OverlayColor);
                builder.AddAttribute(9, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async e =>
                {
                    // A null event value keeps the old color, so the pipeline reruns with the
                    // value unchanged.
                    cls.OverlayColor = e.Value?.ToString() ?? cls.OverlayColor;
                    await RunPipeline();
                }));
                builder.AddAttribute(10, ScopeAttribute);
                builder.CloseElement();
                builder.AddMarkupContent(11, "\n");

                builder.OpenElement(12, "input");
                builder.AddAttribute(13, "type", "text");
                builder.AddAttribute(14, "class", "name");
                builder.AddAttribute(15, "value", cls.Name);
                builder.AddAttribute(16, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async e =>
                {
                    cls.Name = e.Value?.ToString() ?? cls.Name;
                    await RunPipeline();
                }));
                builder.AddAttribute(17, ScopeAttribute);
                builder.CloseElement();
                builder.AddMarkupContent(18, "\n");

                builder.OpenElement(19, "button");
                // Produces "icon tiny active" when this class is the current pick target,
                // otherwise "icon tiny " with a trailing space.
                builder.AddAttribute(20, "class", "icon tiny " + (_pickTarget == cls ? "active" : ""));
                builder.AddAttribute(21, "title", L["Pick color from image"].Value);
                builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TogglePick(cls)));
                builder.AddAttribute(23, ScopeAttribute);
                RenderIcon(builder, "pipette");
                builder.CloseElement();
                builder.AddMarkupContent(24, "\n");

                builder.OpenElement(25, "button");
                builder.AddAttribute(26, "class", "icon tiny");
                builder.AddAttribute(27, "title", L["Remove"].Value);
                builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
                {
                    // This runs on click, after rendering has finished, so the foreach above is
                    // not enumerating ColorClasses when the item is removed.
                    step.ColorClasses.Remove(cls);
                    await RunPipeline();
                }));
                builder.AddAttribute(29, ScopeAttribute);
                RenderIcon(builder, "x");
                builder.CloseElement();

                builder.CloseElement();
                builder.AddMarkupContent(30, "\n");

                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "range-grid");
                builder.AddAttribute(33, ScopeAttribute);

                builder.OpenElement(34, "label");
                builder.AddAttribute(35, ScopeAttribute);
                RenderCaption(builder, "H");
                // Every range input has min 0 from RenderNumberInput. Hue gets max 179, saturation
                // and value get max 255.
                RenderNumberInput(builder, "179", null, cls.HueMin, async e =>
                {
                    cls.HueMin = ParseInt(e, cls.HueMin);
                    await RunPipeline();
                });
                RenderNumberInput(builder, "179", null, cls.HueMax, async e =>
                {
                    cls.HueMax = ParseInt(e, cls.HueMax);
                    await RunPipeline();
                });
                builder.CloseElement();
                builder.AddMarkupContent(36, "\n");

                builder.OpenElement(37, "label");
                builder.AddAttribute(38, ScopeAttribute);
                RenderCaption(builder, "S");
                RenderNumberInput(builder, "255", null, cls.SaturationMin, async e =>
                {
                    cls.SaturationMin = ParseInt(e, cls.SaturationMin);
                    await RunPipeline();
                });
                RenderNumberInput(builder, "255", null, cls.SaturationMax, async e =>
                {
                    cls.SaturationMax = ParseInt(e, cls.SaturationMax);
                    await RunPipeline();
                });
                builder.CloseElement();
                builder.AddMarkupContent(39, "\n");

                builder.OpenElement(40, "label");
                builder.AddAttribute(41, ScopeAttribute);
                RenderCaption(builder, "V");
                RenderNumberInput(builder, "255", null, cls.ValueMin, async e =>
                {
                    cls.ValueMin = ParseInt(e, cls.ValueMin);
                    await RunPipeline();
                });
                RenderNumberInput(builder, "255", null, cls.ValueMax, async e =>
                {
                    cls.ValueMax = ParseInt(e, cls.ValueMax);
                    await RunPipeline();
                });
                builder.CloseElement();
                builder.AddMarkupContent(42, "\n");

                builder.OpenElement(43, "label");
                builder.AddAttribute(44, ScopeAttribute);
                // The caption is localized here, while the H, S and V captions are passed as
                // literal text.
                RenderCaption(builder, L["Size (px)"].Value);
                RenderNumberInput(builder, null, null, cls.MinAreaPixels, async e =>
                {
                    cls.MinAreaPixels = ParseDouble(e, cls.MinAreaPixels);
                    await RunPipeline();
                });
                // A null maximum renders as an empty input showing the "∞" placeholder. A set
                // value uses invariant culture, so the decimal separator is a dot (1.5 and not
                // 1,5), which number inputs accept. This is the only setter that takes no current
                // value as a fallback.
                RenderNumberInput(builder, null, "∞", cls.MaxAreaPixels?.ToString(CultureInfo.InvariantCulture), async e =>
                {
                    cls.MaxAreaPixels = ParseNullableDouble(e);
                    await RunPipeline();
                });
                builder.CloseElement();

                // Closes the range grid, then the outer color-class block opened at the top of the
                // loop.
                builder.CloseElement();
                builder.CloseElement();
            }

            // Sits after the loop, so new classes appear above this button.
            builder.OpenElement(45, "button");
            builder.AddAttribute(46, "class", "add-class");
            builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddColorClass(step)));
            builder.AddAttribute(48, ScopeAttribute);
            RenderIcon(builder, "plus");
            builder.AddContent(49, " ");
            builder.AddContent(50, L["Add color class"].Value);
            builder.CloseElement();
        }

        /// <summary>
        /// Static because it needs no instance state; it carries the scope attribute like every
        /// other element.
        /// </summary>
        private static void RenderCaption(RenderTreeBuilder builder, string text)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, ScopeAttribute);
            builder.AddContent(2, text);
            builder.CloseElement();
        }

        /// <summary>
        /// Each input gets a fixed min of 0. Blazor omits an attribute whose value is null, so
        /// passing a null max or placeholder drops that attribute entirely. The onChange delegate
        /// is wrapped with this as receiver so the page re-renders once it completes.
        /// </summary>
        private void RenderNumberInput(RenderTreeBuilder builder, string? max, string? placeholder, object? value, Func<ChangeEventArgs, Task> onChange)
        {
            // The newline stands in for the whitespace Razor would put between inline elements,
            // which keeps the two inputs in a label visually apart.
            builder.AddMarkupContent(0, "\n");
            builder.OpenElement(1, "input");
            builder.AddAttribute(2, "type", "number");
            builder.AddAttribute(3, "min", "0");
            builder.AddAttribute(4, "max", max);
            builder.AddAttribute(5, "placeholder", placeholder);
            builder.AddAttribute(6, "value", value);
            builder.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, onChange));
            builder.AddAttribute(8, ScopeAttribute);
            builder.CloseElement();
        }

        /// <summary>
        /// Renders a Lucide icon by name at a fixed size of 14, the size used for every icon on
        /// these controls.
        /// </summary>
        private static void RenderIcon(RenderTreeBuilder builder, string name)
        {
            builder.OpenComponent<LucideIcon>(0);
            builder.AddComponentParameter(1, "Name", name);
            builder.AddComponentParameter(2, "Size", 14);
            builder.CloseComponent();
        }
    }
}
