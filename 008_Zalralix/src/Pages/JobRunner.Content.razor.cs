/*
 * Turns the component's fields into the window's markup on each render and wires the controls back
 * to handler methods. Which view appears is decided by reading _loading, then _stage, then
 * SetupTemplate inside setup, and Current and _job for the run and summary views. The setup view
 * reads the template list, the chosen template's header fields and the target tables, and hands a
 * form submit to StartJob. The run view reads the flattened _steps list, the index _current and
 * the stored result of each node through ResultOf. The summary reads the same steps plus job-level
 * rules, export formats and the report preview. Clicks and inputs call methods such as MoveTo,
 * TriggerMeasurement, SetHeader and FinishJob, or set fields like _current and _stage directly,
 * and the view shows the new state on the next render.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CorUI.Controls;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using global::Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using global::Jalsavo.DataVault.Entities.Business.Jobs;
using Zalralix.Components;
using Zalralix.Components.Jobs;
using Zalralix.Helpers;
using Zalralix.Services;
using Zalralix.Services.Jobs;

namespace Zalralix.Pages;

/// <summary>The Job Mode window: run a job through the prepared parts, step by step.</summary>
public partial class JobRunner : ZalralixWindow, System.IDisposable
{
    /// <summary>
    /// Builds the whole window from the current state. It shows exactly one of four views: loading,
    /// setup (template picker or header form), running step, or summary. The toast strip is drawn
    /// after that view, whatever the state.
    /// </summary>
    private void RenderContent(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
    {
        // The outer element stays in place across every view, so its key, focus and pointer
        // handlers and the captured _root reference stay the same while the inner content switches
        // between setup, run and summary. It is closed only after the toast strip.
        __builder2.OpenElement(71, "div");
        __builder2.AddAttribute(72, "class", "jr");
        // tabindex 0 lets the container itself take focus. Without it, key presses made while no
        // inner control is focused would not reach the onkeydown handler.
        __builder2.AddAttribute(73, "tabindex", "0");
        // Keyboard handling sits on the outer container, so key presses anywhere inside reach
        // OnKeyDown. The measuring hint names the space bar, and the key is caught here rather
        // than on the Measure button.
        __builder2.AddAttribute(74, "onkeydown", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, new global::System.Func<global::Microsoft.AspNetCore.Components.Web.KeyboardEventArgs, global::System.Threading.Tasks.Task>(this.OnKeyDown)));
        // focusin bubbles, unlike focus, so this handler runs when any descendant control takes
        // focus, not only when the container itself does. OnFocusIn is bound as a parameterless
        // Action, so it gets no event data and cannot tell which control gained focus.
        __builder2.AddAttribute(75, "onfocusin", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.FocusEventArgs>(this, new global::System.Action(this.OnFocusIn)));
        // A pointer press goes to OnFocusIn as well, not only a focus change. Clicking a spot that
        // cannot take focus still runs the same handler.
        __builder2.AddAttribute(76, "onpointerdown", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.PointerEventArgs>(this, new global::System.Action(this.OnFocusIn)));
        __builder2.AddAttribute(77, "b-wb7wplsm7g");
        // The captured reference lets other code move focus back to the container, so keyboard
        // shortcuts keep working after a click.
        __builder2.AddElementReferenceCapture(78, (__value) => {
            // The capture callback hands over the reference once the element has been rendered, so
            // _root holds its default value until the first render has finished. Code that moves
            // focus to the container must not rely on it before then.
            _root = __value;
        });
        // While loading, only the spinner is drawn. No stage content is built from half-loaded
        // fields.
        if (_loading)
        {
            // The loading view replaces the whole stage area: no setup card, rail or step content
            // is drawn, and the spinner sits alone in a centring wrapper with no text to
            // translate.
            __builder2.OpenElement(79, "div");
            __builder2.AddAttribute(80, "class", "jr-center");
            __builder2.AddAttribute(81, "b-wb7wplsm7g");
            // The spinner gets no parameters here, so it shows with its own defaults.
            __builder2.OpenComponent<CorUI.Controls.Spinner>(82);
            __builder2.CloseComponent();
            __builder2.CloseElement();
        }
        else if (_stage == Stage.Setup)
        {
            // Setup is tested before Run and Summary, so whatever _job or Current hold does not
            // matter while _stage is Setup. Inside this branch only SetupTemplate chooses between
            // the picker and the header form.
            __builder2.OpenElement(83, "div");
            __builder2.AddAttribute(84, "class", "jr-setup");
            __builder2.AddAttribute(85, "b-wb7wplsm7g");
            // A null SetupTemplate means no template is chosen yet, so the picker is shown instead
            // of the header form.
            if (SetupTemplate is null)
            {
                __builder2.OpenElement(86, "h1");
                __builder2.AddAttribute(87, "b-wb7wplsm7g");
                // The localizer's indexer returns a LocalizedString, and the cast to string takes
                // its Value. Every localized label in this view follows the same pattern, with the
                // English text serving as the lookup key.
                __builder2.AddContent(88, (string)((IStringLocalizer)L)["Which job?"]);
                __builder2.CloseElement();
                // With no templates, the grid below is still opened but stays empty. The only way
                // forward is the button into Job Mode.
                if (_templates.Count == 0)
                {
                    __builder2.OpenElement(89, "p");
                    __builder2.AddAttribute(90, "class", "jr-muted");
                    __builder2.AddAttribute(91, "b-wb7wplsm7g");
                    __builder2.AddContent(92, (string)((IStringLocalizer)L)["There are no templates yet. Create one in Job Mode."]);
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(93, "\r\n                            ");
                    __builder2.OpenElement(94, "button");
                    __builder2.AddAttribute(95, "class", "primary");
                    // OpenJobMode is wrapped in a lambda that returns its Task, so the event
                    // dispatch awaits that Task before the click counts as handled.
                    __builder2.AddAttribute(96, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Func<global::System.Threading.Tasks.Task>>(() => OpenJobMode())));
                    __builder2.AddAttribute(97, "b-wb7wplsm7g");
                    __builder2.AddContent(98, (string)((IStringLocalizer)L)["Job Mode"]);
                    __builder2.CloseElement();
                }
                // One grid holds all template buttons. With an empty _templates list it is still
                // written out, only with no children, after the hint and Job Mode button above.
                __builder2.OpenElement(99, "div");
                __builder2.AddAttribute(100, "class", "jr-template-grid");
                __builder2.AddAttribute(101, "b-wb7wplsm7g");
                // Buttons follow the order of _templates, so the order the list was loaded in is
                // the order the operator sees in the grid.
                foreach (var template in _templates)
                {
                    __builder2.OpenElement(102, "button");
                    __builder2.AddAttribute(103, "class", "jr-template");
                    // The lambda captures the foreach variable, which C# creates fresh for each
                    // iteration, so each button passes its own template to ChooseTemplate. For
                    // example, with three templates, clicking the second button passes the second
                    // item of the list.
                    __builder2.AddAttribute(104, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(() => ChooseTemplate(template))));
                    __builder2.AddAttribute(105, "b-wb7wplsm7g");
                    __builder2.OpenElement(106, "strong");
                    __builder2.AddAttribute(107, "b-wb7wplsm7g");
                    // The template name is shown as stored, without going through the localizer.
                    __builder2.AddContent(108, template.Name);
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(109, "\r\n                                    ");
                    // The span below shows the description or, when it is null, a step count: the
                    // template's nodes go through JobExportBuilder.Walk and every walked node
                    // whose Kind is not Group is counted. For example, if Walk yields one group
                    // node and four other nodes, the count is 4, and Plural receives that number
                    // with the forms "{0} step" and "{0} steps".
                    __builder2.OpenElement(110, "span");
                    __builder2.AddAttribute(111, "b-wb7wplsm7g");
                    // The ?? falls back only on a null description. An empty string is shown as an
                    // empty line, not as the step count.
                    __builder2.AddContent(112, template.Description ??
                        (string)((IStringLocalizer)L).Plural(JobExportBuilder.Walk(template.Nodes).Count(i => i.Kind != JobNodeKind.Group), "{0} step", "{0} steps"));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
            }
            else
            {
                // The header form card has three parts in order: the head with icon, template
                // name, description and Change link; the numbered preview of the template's
                // top-level nodes; and the form that collects header values and starts the job.
                __builder2.OpenElement(113, "div");
                __builder2.AddAttribute(114, "class", "jr-setup-card");
                __builder2.AddAttribute(115, "b-wb7wplsm7g");
                __builder2.OpenElement(116, "div");
                __builder2.AddAttribute(117, "class", "jr-setup-head");
                __builder2.AddAttribute(118, "b-wb7wplsm7g");
                __builder2.OpenElement(119, "div");
                __builder2.AddAttribute(120, "class", "jr-setup-icon");
                __builder2.AddAttribute(121, "b-wb7wplsm7g");
                __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(122);
                __builder2.AddComponentParameter(123, "Name", "clipboard-check");
                __builder2.AddComponentParameter(124, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(26));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(125, "\r\n                                ");
                __builder2.OpenElement(126, "div");
                __builder2.AddAttribute(127, "b-wb7wplsm7g");
                __builder2.OpenElement(128, "span");
                __builder2.AddAttribute(129, "class", "jr-eyebrow");
                __builder2.AddAttribute(130, "b-wb7wplsm7g");
                // The eyebrow is a fixed localized label, while the template name shown under it
                // is not localized.
                __builder2.AddContent(131, (string)((IStringLocalizer)L)["New job"]);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(132, "\r\n                                    ");
                __builder2.OpenElement(133, "h1");
                __builder2.AddAttribute(134, "b-wb7wplsm7g");
                // SetupTemplate cannot be null in this branch, since the null case took the picker
                // path, so Name, Description, Nodes and HeaderFields are read here without null
                // checks.
                __builder2.AddContent(135, SetupTemplate.Name);
                __builder2.CloseElement();
                // This check hides null, empty and whitespace-only descriptions. The picker card
                // uses ?? instead, so a blank but non-null description shows as an empty line
                // there and as nothing here.
                if (!string.IsNullOrWhiteSpace(SetupTemplate.Description))
                {
                    __builder2.OpenElement(136, "p");
                    __builder2.AddAttribute(137, "class", "jr-muted");
                    __builder2.AddAttribute(138, "b-wb7wplsm7g");
                    __builder2.AddContent(139, SetupTemplate.Description);
                    __builder2.CloseElement();
                }
                // This closes the text column; the Change link that follows is its sibling inside
                // the head row.
                __builder2.CloseElement();
                // With a TemplateId given, the template is fixed, so no Change link is offered.
                if (TemplateId is null)
                {
                    // The Change link sits in the head row, which closes before the form opens, so
                    // although it carries no type attribute there is no form for it to submit.
                    __builder2.OpenElement(140, "button");
                    __builder2.AddAttribute(141, "class", "jr-link");
                    // Clearing SetupTemplate sends the operator back to the picker. Header values
                    // already typed stay in their fields.
                    __builder2.AddAttribute(142, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Action>(() => ClearTemplate())));
                    __builder2.AddAttribute(143, "b-wb7wplsm7g");
                    __builder2.AddContent(144, (string)((IStringLocalizer)L)["Change"]);
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.AddMarkupContent(145, "\r\n\r\n                            ");
                __builder2.OpenElement(146, "div");
                // The preview is read-only: the chips have no click handler and only show what the
                // template holds before the job starts.
                __builder2.AddAttribute(147, "class", "jr-step-preview");
                __builder2.AddAttribute(148, "b-wb7wplsm7g");
                // Only top-level nodes are numbered here. A group counts as one chip, so this
                // numbering can differ from the step numbers used while running.
                foreach (var (node, n) in SetupTemplate.Nodes.Select((x, i) => (x, i)))
                {
                    // Each chip's tooltip is the localized kind label, while its visible text is
                    // the icon, the number and the node name.
                    __builder2.OpenElement(149, "span");
                    __builder2.AddAttribute(150, "class", "jr-step-chip");
                    __builder2.AddAttribute(151, "title", Text.KindLabel(node.Kind));
                    __builder2.AddAttribute(152, "b-wb7wplsm7g");
                    __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(153);
                    // Text.KindIcon maps the node kind to an icon name; the run view uses the same
                    // mapping for the icon in the step eyebrow.
                    __builder2.AddComponentParameter(154, "Name", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Text.KindIcon(node.Kind)));
                    __builder2.AddComponentParameter(155, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(12));
                    __builder2.CloseComponent();
                    __builder2.AddContent(156, " ");
                    // n comes from Select's index, which starts at zero, so the first chip reads
                    // "1. " followed by its node name, the second "2. " and so on.
                    __builder2.AddContent(157, n + 1);
                    __builder2.AddContent(158, ". ");
                    __builder2.AddContent(159, Text.NodeName(node));
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.AddMarkupContent(160, "\r\n\r\n                            ");
                // Everything from the header fields to the Start button lives in this one form.
                // Buttons inside it that must not start the job are given type button for that
                // reason.
                __builder2.OpenElement(161, "form");
                __builder2.AddAttribute(162, "class", "jr-form");
                // The Start button submits this form, so pressing Enter in any header field also
                // tries to start the job.
                __builder2.AddAttribute(163, "onsubmit", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.EventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(StartJob)));
                // preventDefault keeps the browser from doing a real form submission and reloading
                // the page; StartJob handles it instead.
                global::Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventPreventDefaultAttribute(__builder2, 164, "onsubmit", true);
                __builder2.AddAttribute(165, "b-wb7wplsm7g");
                // Header fields are drawn in template order, each as a label that wraps a caption
                // span and one input control.
                foreach (var field in SetupTemplate.HeaderFields)
                {
                    __builder2.OpenElement(166, "label");
                    // The "missing" class marks fields that IsMissing reports as unfilled, so the
                    // operator can see what blocks the start.
                    __builder2.AddAttribute(167, "class", "jr-field " + (IsMissing(field) ? "missing" : ""));
                    __builder2.AddAttribute(168, "b-wb7wplsm7g");
                    __builder2.OpenElement(169, "span");
                    __builder2.AddAttribute(170, "b-wb7wplsm7g");
                    // Field labels come from the template as written and are not passed through
                    // the localizer.
                    __builder2.AddContent(171, field.Label);
                    __builder2.AddContent(172, " ");
                    // The asterisk is shown only on required fields.
                    __builder2.AddContent(173, field.Required ? "*" : "");
                    __builder2.CloseElement();
                    // The field kind picks the control: Choice, Number and Date each have their
                    // own branch, and any other kind falls to the default text box. All branches
                    // write through SetHeader with the field and a string, so header values are
                    // kept as text whatever the kind.
                    switch (field.Kind)
                    {
                        case JobFieldKind.Choice:
                            // Up to four choices are drawn as buttons for quick tapping. Five or
                            // more fall back to a dropdown.
                            if (field.Choices.Count <= 4)
                            {
                                // The row is a span, so the choice buttons stay inline inside the
                                // label next to the caption.
                                __builder2.OpenElement(174, "span");
                                __builder2.AddAttribute(175, "class", "jr-choice-row");
                                __builder2.AddAttribute(176, "b-wb7wplsm7g");
                                // Choices are drawn in their defined order; each button stores its
                                // own text as the field's value.
                                foreach (var choice in field.Choices)
                                {
                                    __builder2.OpenElement(177, "button");
                                    // type="button" matters here. Without it, each choice button
                                    // would submit the surrounding form and start the job.
                                    __builder2.AddAttribute(178, "type", "button");
                                    // A choice is highlighted only when the stored header value
                                    // equals it exactly, case included.
                                    __builder2.AddAttribute(179, "class", "jr-choice " + (HeaderValue(field) == choice ? "active" : ""));
                                    // The lambda captures field and choice from their own foreach
                                    // variables, so each button writes its own choice into the
                                    // field it belongs to. Clicking the choice that is already
                                    // active stores the same value again; these buttons offer no
                                    // way to clear the field.
                                    __builder2.AddAttribute(180, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Action>(() => SetHeader(field, choice))));
                                    __builder2.AddAttribute(181, "b-wb7wplsm7g");
                                    // The choice text serves both as the button label and as the
                                    // stored value, so what the operator sees is what gets saved.
                                    __builder2.AddContent(182, choice);
                                    __builder2.CloseElement();
                                }
                                __builder2.CloseElement();
                            }
                            else
                            {
                                // The select's value comes from the stored header value. After
                                // each change SetHeader stores the new text, and the next render
                                // writes it back as the select's value.
                                __builder2.OpenElement(183, "select");
                                __builder2.AddAttribute(184, "value", HeaderValue(field));
                                // A null value from the event is stored as an empty string, so the
                                // field reads as unset rather than null.
                                __builder2.AddAttribute(185, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Action<global::Microsoft.AspNetCore.Components.ChangeEventArgs>>(e => SetHeader(field, e.Value?.ToString() ?? ""))));
                                __builder2.AddAttribute(186, "b-wb7wplsm7g");
                                // The leading option has an empty value, so picking it clears the
                                // field back to unset.
                                __builder2.OpenElement(187, "option");
                                __builder2.AddAttribute(188, "value");
                                __builder2.AddAttribute(189, "b-wb7wplsm7g");
                                // The dash is only the visible text of the unset option; its value
                                // stays empty.
                                __builder2.AddMarkupContent(190, "–");
                                __builder2.CloseElement();
                                // Each option's value and text are both the choice string, so the
                                // value stored after picking equals the visible text.
                                foreach (var choice in field.Choices)
                                {
                                    __builder2.OpenElement(191, "option");
                                    __builder2.AddAttribute(192, "value", choice);
                                    __builder2.AddAttribute(193, "b-wb7wplsm7g");
                                    __builder2.AddContent(194, choice);
                                    __builder2.CloseElement();
                                }
                                __builder2.CloseElement();
                            }
                            break;
                        case JobFieldKind.Number:
                            // Number fields use a text input, so e.Value is whatever string was
                            // typed, letters or either decimal separator included; nothing here
                            // checks it is a number.
                            __builder2.OpenElement(195, "input");
                            __builder2.AddAttribute(196, "type", "text");
                            __builder2.AddAttribute(197, "inputmode", "decimal");
                            __builder2.AddAttribute(198, "value", HeaderValue(field));
                            // Number fields update on every keystroke through oninput. The text is
                            // stored as typed; the decimal inputmode only changes the on-screen
                            // keyboard and does not validate.
                            __builder2.AddAttribute(199, "oninput", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Action<global::Microsoft.AspNetCore.Components.ChangeEventArgs>>(e => SetHeader(field, e.Value?.ToString() ?? ""))));
                            __builder2.AddAttribute(200, "b-wb7wplsm7g");
                            __builder2.CloseElement();
                            break;
                        // A date input reports its value as yyyy-mm-dd, or an empty string when
                        // cleared, so that is the form SetHeader stores. A stored value in any
                        // other form is treated by the browser as invalid and the box shows empty.
                        case JobFieldKind.Date:
                            __builder2.OpenElement(201, "input");
                            __builder2.AddAttribute(202, "type", "date");
                            // Only the date input carries a title; it repeats the field label as a
                            // tooltip.
                            __builder2.AddAttribute(203, "title", field.Label);
                            __builder2.AddAttribute(204, "value", HeaderValue(field));
                            // Date inputs update on change, not on input, because the browser date
                            // picker reports the whole date at once.
                            __builder2.AddAttribute(205, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Action<global::Microsoft.AspNetCore.Components.ChangeEventArgs>>(e => SetHeader(field, e.Value?.ToString() ?? ""))));
                            __builder2.AddAttribute(206, "b-wb7wplsm7g");
                            __builder2.CloseElement();
                            break;
                        default:
                            // The default box stores on every keystroke like the Number branch,
                            // but without the decimal keyboard hint.
                            __builder2.OpenElement(207, "input");
                            __builder2.AddAttribute(208, "type", "text");
                            __builder2.AddAttribute(209, "value", HeaderValue(field));
                            // Every other field kind falls back to a plain text box.
                            __builder2.AddAttribute(210, "oninput", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Action<global::Microsoft.AspNetCore.Components.ChangeEventArgs>>(e => SetHeader(field, e.Value?.ToString() ?? ""))));
                            __builder2.AddAttribute(211, "b-wb7wplsm7g");
                            __builder2.CloseElement();
                            break;
                    }
                    __builder2.CloseElement();
                }
                // Job name and operator share one row and are kept in the component fields
                // _jobName and _operator, not among the header values.
                __builder2.OpenElement(212, "div");
                __builder2.AddAttribute(213, "class", "jr-form-row");
                __builder2.AddAttribute(214, "b-wb7wplsm7g");
                __builder2.OpenElement(215, "label");
                __builder2.AddAttribute(216, "class", "jr-field");
                __builder2.AddAttribute(217, "b-wb7wplsm7g");
                __builder2.OpenElement(218, "span");
                __builder2.AddAttribute(219, "b-wb7wplsm7g");
                __builder2.AddContent(220, (string)((IStringLocalizer)L)["Job name"]);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(221, "\r\n                                        ");
                __builder2.OpenElement(222, "input");
                __builder2.AddAttribute(223, "type", "text");
                __builder2.AddAttribute(224, "value", _jobName);
                // With _jobName empty, the placeholder shows DefaultJobName. StartJob has to fill
                // that name in itself; nothing here copies it into _jobName.
                __builder2.AddAttribute(225, "placeholder", DefaultJobName);
                __builder2.AddAttribute(226, "oninput", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Action<global::Microsoft.AspNetCore.Components.ChangeEventArgs>>(e => _jobName = e.Value?.ToString() ?? "")));
                __builder2.AddAttribute(227, "b-wb7wplsm7g");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(228, "\r\n                                    ");
                __builder2.OpenElement(229, "label");
                __builder2.AddAttribute(230, "class", "jr-field");
                __builder2.AddAttribute(231, "b-wb7wplsm7g");
                __builder2.OpenElement(232, "span");
                __builder2.AddAttribute(233, "b-wb7wplsm7g");
                __builder2.AddContent(234, (string)((IStringLocalizer)L)["Operator"]);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(235, "\r\n                                        ");
                __builder2.OpenElement(236, "input");
                __builder2.AddAttribute(237, "type", "text");
                // The operator field has no placeholder and no required mark, so this form lets it
                // stay empty.
                __builder2.AddAttribute(238, "value", _operator);
                __builder2.AddAttribute(239, "oninput", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Action<global::Microsoft.AspNetCore.Components.ChangeEventArgs>>(e => _operator = e.Value?.ToString() ?? "")));
                __builder2.AddAttribute(240, "b-wb7wplsm7g");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(241, "\r\n                                ");
                // The target table picker sits below the two-field row and uses the same
                // label-and-control layout as the header fields.
                __builder2.OpenElement(242, "label");
                __builder2.AddAttribute(243, "class", "jr-field");
                __builder2.AddAttribute(244, "b-wb7wplsm7g");
                __builder2.OpenElement(245, "span");
                __builder2.AddAttribute(246, "b-wb7wplsm7g");
                __builder2.AddContent(247, (string)((IStringLocalizer)L)["Target table"]);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(248, "\r\n                                    ");
                __builder2.OpenElement(249, "select");
                // A null target shows as the empty option, which means a new table named after the
                // job.
                __builder2.AddAttribute(250, "value", _targetBundleId ?? string.Empty);
                // An empty selection turns back into null, so "no table chosen" is never stored as
                // an empty string.
                __builder2.AddAttribute(251, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Action<global::Microsoft.AspNetCore.Components.ChangeEventArgs>>((ChangeEventArgs e) => { _targetBundleId = string.IsNullOrEmpty(e.Value?.ToString()) ? null : e.Value!.ToString(); })));
                __builder2.AddAttribute(252, "b-wb7wplsm7g");
                __builder2.OpenElement(253, "option");
                __builder2.AddAttribute(254, "value");
                __builder2.AddAttribute(255, "b-wb7wplsm7g");
                __builder2.AddContent(256, (string)((IStringLocalizer)L)["A new table named after the job"]);
                __builder2.CloseElement();
                // Tables are listed in _bundles order. Each option's value is the bundle
                // Identifier and its text the Name, so two tables with the same name appear as
                // separate options that store different identifiers.
                foreach (var bundle in _bundles)
                {
                    __builder2.OpenElement(257, "option");
                    __builder2.AddAttribute(258, "value", bundle.Identifier);
                    __builder2.AddAttribute(259, "b-wb7wplsm7g");
                    __builder2.AddContent(260, bundle.Name);
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.CloseElement();
                // Template issues are listed with a jump to the editor. The Start button below
                // stays in place either way; CanStart decides whether it is enabled.
                if (_setupIssues.Count > 0)
                {
                    // The issues block sits inside the form, which is why its Edit template button
                    // is given type button: otherwise it would submit and run StartJob.
                    __builder2.OpenElement(261, "div");
                    __builder2.AddAttribute(262, "class", "jr-setup-issues");
                    __builder2.AddAttribute(263, "b-wb7wplsm7g");
                    __builder2.OpenElement(264, "p");
                    __builder2.AddAttribute(265, "b-wb7wplsm7g");
                    __builder2.AddContent(266, (string)((IStringLocalizer)L)["The template has to be fixed before a job can start."]);
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(267, "\r\n                                        ");
                    __builder2.OpenComponent<Zalralix.Components.Jobs.IssueList>(268);
                    // _setupIssues goes to IssueList as an enumerable of IssueList.Issue; the list
                    // component decides how each issue is drawn.
                    __builder2.AddComponentParameter(269, "Issues", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IEnumerable<global::Zalralix.Components.Jobs.IssueList.Issue>>(_setupIssues));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(270, "\r\n                                        ");
                    __builder2.OpenElement(271, "button");
                    __builder2.AddAttribute(272, "type", "button");
                    __builder2.AddAttribute(273, "class", "secondary");
                    // EditSetupTemplate is passed directly as a Func<Task>, so the dispatch awaits
                    // it like the other async handlers.
                    __builder2.AddAttribute(274, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(EditSetupTemplate)));
                    __builder2.AddAttribute(275, "b-wb7wplsm7g");
                    __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(276);
                    __builder2.AddComponentParameter(277, "Name", "pencil");
                    __builder2.AddComponentParameter(278, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(16));
                    __builder2.CloseComponent();
                    __builder2.AddContent(279, " ");
                    __builder2.AddContent(280, (string)((IStringLocalizer)L)["Edit template"]);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                __builder2.OpenElement(281, "button");
                // This is the only submit button in the form, which makes it the form's default
                // button. Under the HTML form rules, implicit submission by Enter does nothing
                // while the default button is disabled, so Enter in a field cannot start the job
                // while this button is disabled.
                __builder2.AddAttribute(282, "type", "submit");
                __builder2.AddAttribute(283, "class", "primary jr-start");
                // Start stays disabled while a previous start or other action is busy, so a double
                // click cannot create two jobs.
                __builder2.AddAttribute(284, "disabled", !CanStart || _busy);
                __builder2.AddAttribute(285, "b-wb7wplsm7g");
                // The icon and the localized label sit inside the button, so a click anywhere on
                // it submits the form.
                __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(286);
                __builder2.AddComponentParameter(287, "Name", "circle-play");
                __builder2.AddComponentParameter(288, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(20));
                __builder2.CloseComponent();
                __builder2.AddContent(289, " ");
                __builder2.AddContent(290, (string)((IStringLocalizer)L)["Start job"]);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            // This closes the setup wrapper, which was opened for both the picker and the form.
            __builder2.CloseElement();
        }
        else
        {
            // The run view needs a current step and a job. If either is missing in Run stage,
            // nothing but the toasts is drawn.
            if (_stage == Stage.Run && Current is not null && _job is not null)
            {
                // Current is read once into a local, so every part of this render works with the
                // same step even if the property would give another value later.
                var step = Current;
                // node is the template node behind the step; most choices below, such as the kind
                // switch, Optional and the instructions, read the node rather than the step.
                var node = step.Node;
                // result is the stored outcome for this node, read once and used for the skip
                // banner, counters, answers, photos, notes and readings.
                var result = ResultOf(node);
                // complete is worked out once per render and reused for the button styles and the
                // footer below.
                var complete = IsComplete(node);

                // The run layout holds the progress bar, the step rail, the step section, the
                // capture section and the navigation footer, all inside this one element.
                __builder2.OpenElement(291, "div");
                // The "no-capture" class drops the capture column's space for steps that take no
                // readings.
                __builder2.AddAttribute(292, "class", "jr-run " + (IsMeasuring(node) ? "" : "no-capture"));
                __builder2.AddAttribute(293, "b-wb7wplsm7g");
                __builder2.OpenElement(294, "div");
                __builder2.AddAttribute(295, "class", "jr-progress");
                // role progressbar together with the aria value attributes lets assistive tools
                // read progress as DoneCount out of the step count.
                __builder2.AddAttribute(296, "role", "progressbar");
                __builder2.AddAttribute(297, "aria-valuemin", "0");
                // The progress bar counts done steps out of all flattened steps, and groups are
                // not counted as steps.
                __builder2.AddAttribute(298, "aria-valuemax", _steps.Count);
                __builder2.AddAttribute(299, "aria-valuenow", DoneCount);
                __builder2.AddAttribute(300, "b-wb7wplsm7g");
                // The inner span is the filled part of the bar; its width is the only thing that
                // changes as steps get done.
                __builder2.OpenElement(301, "span");
                // The width comes straight from ProgressPercent as a percentage.
                __builder2.AddAttribute(302, "style", "width: " + ProgressPercent + "%");
                __builder2.AddAttribute(303, "b-wb7wplsm7g");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(304, "\r\n\r\n                    ");
                // The rail lists every step with its state and ends with the Review and finish
                // button.
                __builder2.OpenElement(305, "aside");
                __builder2.AddAttribute(306, "class", "jr-rail");
                __builder2.AddAttribute(307, "b-wb7wplsm7g");
                __builder2.OpenElement(308, "div");
                __builder2.AddAttribute(309, "class", "jr-rail-head");
                __builder2.AddAttribute(310, "b-wb7wplsm7g");
                __builder2.OpenElement(311, "strong");
                __builder2.AddAttribute(312, "b-wb7wplsm7g");
                // The localizer fills the translated text with DoneCount and the step count; for
                // example, 3 done steps out of 8 read "3 of 8 done".
                __builder2.AddContent(313, (string)((IStringLocalizer)L)["{0} of {1} done", DoneCount, _steps.Count]);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(314, "\r\n                            ");
                __builder2.OpenElement(315, "span");
                __builder2.AddAttribute(316, "b-wb7wplsm7g");
                // Elapsed is shown as given, beside the done count; the summary shows the same
                // value as the duration.
                __builder2.AddContent(317, Elapsed);
                __builder2.CloseElement();
                __builder2.CloseElement();
                // The rail lists every flattened step in order, with the index i used for
                // navigation and numbering.
                foreach (var (item, i) in _steps.Select((x, i) => (x, i)))
                {
                    // A group heading is drawn only where the group changes from the previous
                    // step. This relies on a group's steps being next to each other; if they were
                    // split up, the heading would appear again.
                    if (item.Group is not null &&
                        (i == 0 || _steps[i - 1].Group != item.Group))
                    {
                        // The group heading is a plain div, not a button, so a group itself cannot
                        // be clicked; only its steps navigate.
                        __builder2.OpenElement(318, "div");
                        __builder2.AddAttribute(319, "class", "jr-rail-group");
                        __builder2.AddAttribute(320, "b-wb7wplsm7g");
                        __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(321);
                        __builder2.AddComponentParameter(322, "Name", "shapes");
                        __builder2.AddComponentParameter(323, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(13));
                        __builder2.CloseComponent();
                        __builder2.AddContent(324, " ");
                        // The heading names the group through Text.NodeName, the same helper used
                        // for node names elsewhere in this view.
                        __builder2.AddContent(325, Text.NodeName(item.Group));
                        __builder2.AddMarkupContent(326, "\r\n                                    ");
                        __builder2.OpenComponent<Zalralix.Components.Jobs.VerdictBadge>(327);
                        // VerdictOf receives the group node itself, so this icon shows the group's
                        // verdict rather than the verdict of any one step.
                        __builder2.AddComponentParameter(328, "Verdict", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Jalsavo.DataVault.Entities.Business.Jobs.JobVerdict?>(VerdictOf(item.Group)));
                        __builder2.AddComponentParameter(329, "IconOnly", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                        __builder2.CloseComponent();
                        __builder2.CloseElement();
                    }
                    // Each entry of _steps gets one rail button, grouped or not.
                    __builder2.OpenElement(330, "button");
                    // One button carries several classes: the current step, the state class from
                    // StepStateClass, and an indent for steps inside a group.
                    __builder2.AddAttribute(331, "class", "jr-rail-item " + (i == _current ? "current" : "") + " " + StepStateClass(item.Node) + " " + (item.Group is null ? "" : "nested"));
                    // The title repeats the step name as a tooltip.
                    __builder2.AddAttribute(332, "title", item.Name);
                    // i comes from the deconstructed Select tuple, a fresh variable per iteration,
                    // so each button moves to its own index. For example, the third rail row calls
                    // MoveTo(2).
                    __builder2.AddAttribute(333, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(() => MoveTo(i))));
                    __builder2.AddAttribute(334, "b-wb7wplsm7g");
                    __builder2.OpenElement(335, "span");
                    __builder2.AddAttribute(336, "class", "jr-rail-state");
                    __builder2.AddAttribute(337, "b-wb7wplsm7g");
                    // A finished step shows its state icon instead of its number.
                    if (IsComplete(item.Node))
                    {
                        __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(338);
                        __builder2.AddComponentParameter(339, "Name", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(StateIcon(item.Node)));
                        __builder2.AddComponentParameter(340, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(14));
                        __builder2.CloseComponent();
                    }
                    else
                    {
                        // Unfinished steps show their 1-based position in _steps, so the first
                        // step reads 1.
                        __builder2.AddContent(341, i + 1);
                    }
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(342, "\r\n                                ");
                    __builder2.OpenElement(343, "span");
                    __builder2.AddAttribute(344, "class", "jr-rail-text");
                    __builder2.AddAttribute(345, "b-wb7wplsm7g");
                    __builder2.OpenElement(346, "strong");
                    __builder2.AddAttribute(347, "b-wb7wplsm7g");
                    // item.Name is the step's own name; StepProgressText below adds its short
                    // progress line.
                    __builder2.AddContent(348, item.Name);
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(349, "\r\n                                    ");
                    __builder2.OpenElement(350, "span");
                    __builder2.AddAttribute(351, "b-wb7wplsm7g");
                    __builder2.AddContent(352, StepProgressText(item.Node));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                // The finish button ends the rail list; it calls GoToSummary, the same handler as
                // the footer button on the last step.
                __builder2.OpenElement(353, "button");
                // The finish button is always clickable. "ready" only styles it once every step is
                // complete.
                __builder2.AddAttribute(354, "class", "jr-rail-finish " + (IsAllComplete ? "ready" : ""));
                __builder2.AddAttribute(355, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(GoToSummary)));
                __builder2.AddAttribute(356, "b-wb7wplsm7g");
                __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(357);
                __builder2.AddComponentParameter(358, "Name", "flag");
                __builder2.AddComponentParameter(359, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(15));
                __builder2.CloseComponent();
                __builder2.AddContent(360, " ");
                __builder2.AddContent(361, (string)((IStringLocalizer)L)["Review and finish"]);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(362, "\r\n\r\n                    ");
                // The step section holds the dot strip, the step header, the skip banner,
                // instructions, the kind-specific body, the rules and the extras row.
                __builder2.OpenElement(363, "section");
                __builder2.AddAttribute(364, "class", "jr-step");
                __builder2.AddAttribute(365, "b-wb7wplsm7g");
                __builder2.OpenElement(366, "div");
                __builder2.AddAttribute(367, "class", "jr-strip");
                __builder2.AddAttribute(368, "b-wb7wplsm7g");
                // The dot strip mirrors the rail, one dot per step, so a narrow layout can still
                // jump between steps.
                foreach (var (item, i) in _steps.Select((x, i) => (x, i)))
                {
                    // Dots share the current and state classes with the rail but carry no nested
                    // class and no visible text; the step name appears only as their tooltip.
                    __builder2.OpenElement(369, "button");
                    __builder2.AddAttribute(370, "class", "jr-strip-dot " + (i == _current ? "current" : "") + " " + StepStateClass(item.Node));
                    __builder2.AddAttribute(371, "title", item.Name);
                    __builder2.AddAttribute(372, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(() => MoveTo(i))));
                    __builder2.AddAttribute(373, "b-wb7wplsm7g");
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.AddMarkupContent(374, "\r\n\r\n                        ");
                // The header shows the step number, the eyebrow with kind or group and an optional
                // tag, the step name and the large verdict badge.
                __builder2.OpenElement(375, "header");
                __builder2.AddAttribute(376, "class", "jr-step-head");
                __builder2.AddAttribute(377, "b-wb7wplsm7g");
                __builder2.OpenElement(378, "span");
                __builder2.AddAttribute(379, "class", "jr-step-number");
                __builder2.AddAttribute(380, "b-wb7wplsm7g");
                // The step number is 1-based for display, while _current is 0-based.
                __builder2.AddContent(381, _current + 1);
                __builder2.OpenElement(382, "small");
                __builder2.AddAttribute(383, "b-wb7wplsm7g");
                __builder2.AddContent(384, "/");
                // _steps.Count is the denominator, so on the fifth of ten steps the header reads
                // 5/10.
                __builder2.AddContent(385, _steps.Count);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(386, "\r\n                            ");
                __builder2.OpenElement(387, "div");
                __builder2.AddAttribute(388, "class", "jr-step-title");
                __builder2.AddAttribute(389, "b-wb7wplsm7g");
                __builder2.OpenElement(390, "span");
                __builder2.AddAttribute(391, "class", "jr-eyebrow");
                __builder2.AddAttribute(392, "b-wb7wplsm7g");
                // The eyebrow icon follows the node kind even when the text next to it names the
                // group instead.
                __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(393);
                __builder2.AddComponentParameter(394, "Name", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Text.KindIcon(node.Kind)));
                __builder2.AddComponentParameter(395, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(12));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(396, "\r\n                                    ");
                // Inside a group, the eyebrow names the group; outside one, it names the step
                // kind.
                __builder2.AddContent(397, step.Group is null ? Text.KindLabel(node.Kind) : Text.NodeName(step.Group));
                // The optional tag follows node.Optional, the same flag that decides whether Skip
                // appears in the footer.
                if (node.Optional)
                {
                    __builder2.OpenElement(398, "span");
                    __builder2.AddAttribute(399, "class", "jr-tag");
                    __builder2.AddAttribute(400, "b-wb7wplsm7g");
                    __builder2.AddContent(401, (string)((IStringLocalizer)L)["optional"]);
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.AddMarkupContent(402, "\r\n                                ");
                __builder2.OpenElement(403, "h2");
                __builder2.AddAttribute(404, "b-wb7wplsm7g");
                __builder2.AddContent(405, step.Name);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(406, "\r\n                            ");
                // The large badge shows VerdictOf for the current node only; group verdicts are
                // shown in the rail headings.
                __builder2.OpenComponent<Zalralix.Components.Jobs.VerdictBadge>(407);
                __builder2.AddComponentParameter(408, "Verdict", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Jalsavo.DataVault.Entities.Business.Jobs.JobVerdict?>(VerdictOf(node)));
                __builder2.AddComponentParameter(409, "Large", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                // A skipped step shows a banner with Undo instead of hiding its controls.
                if (result.Skipped)
                {
                    __builder2.OpenElement(410, "div");
                    __builder2.AddAttribute(411, "class", "jr-banner");
                    __builder2.AddAttribute(412, "b-wb7wplsm7g");
                    __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(413);
                    __builder2.AddComponentParameter(414, "Name", "skip-forward");
                    __builder2.AddComponentParameter(415, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(16));
                    __builder2.CloseComponent();
                    __builder2.AddContent(416, " ");
                    __builder2.AddContent(417, (string)((IStringLocalizer)L)["This step was skipped."]);
                    __builder2.AddContent(418, " ");
                    __builder2.OpenElement(419, "button");
                    __builder2.AddAttribute(420, "class", "jr-link");
                    // Undo calls Skip with false, while the footer's Skip button calls SkipStep;
                    // the false argument is what marks this call as undoing the skip.
                    __builder2.AddAttribute(421, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(() => Skip(false))));
                    __builder2.AddAttribute(422, "b-wb7wplsm7g");
                    __builder2.AddContent(423, (string)((IStringLocalizer)L)["Undo"]);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                // The instruction block is drawn when there is text, an image, or both.
                if (!string.IsNullOrWhiteSpace(node.Instructions) || node.ImageFileId is not null)
                {
                    // Text and image share one instruction block, and each part is drawn only when
                    // it is present.
                    __builder2.OpenElement(424, "div");
                    __builder2.AddAttribute(425, "class", "jr-instructions");
                    __builder2.AddAttribute(426, "b-wb7wplsm7g");
                    if (node.ImageFileId is not null)
                    {
                        __builder2.OpenComponent<Zalralix.Components.AsyncImage>(427);
                        // The step name serves as the file name of the reference image.
                        __builder2.AddComponentParameter(428, "FileRef", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Jalsavo.DataVault.Entities.Business.CompactMeasurement.FileReference>(new FileReference(node.ImageFileId, node.Name, "", null)));
                        // Width and Height are handed to AsyncImage as strings, not numbers.
                        __builder2.AddComponentParameter(429, "Width", "260");
                        __builder2.AddComponentParameter(430, "Height", "170");
                        __builder2.CloseComponent();
                    }
                    if (!string.IsNullOrWhiteSpace(node.Instructions))
                    {
                        __builder2.OpenElement(431, "p");
                        __builder2.AddAttribute(432, "b-wb7wplsm7g");
                        // AddContent writes text, not markup, so any tags inside Instructions show
                        // literally instead of being rendered.
                        __builder2.AddContent(433, node.Instructions);
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                }
                // Node kinds without a case here get no kind-specific body, so only the header,
                // banner, instructions, rules and extras appear for them.
                switch (node.Kind)
                {
                    // ---- Measurements: take readings at a point --------------------
                    case JobNodeKind.Position:
                        // The part block holds the optional part picture with its markers and then
                        // the reading counter.
                        __builder2.OpenElement(434, "div");
                        __builder2.AddAttribute(435, "class", "jr-part");
                        __builder2.AddAttribute(436, "b-wb7wplsm7g");
                        // Steps without a group look up the key "", so they get a part image only
                        // if one is stored under that key.
                        if (_partImages.TryGetValue(step.Group?.PartId ?? "", out var partImage))
                        {
                            __builder2.OpenElement(437, "div");
                            __builder2.AddAttribute(438, "class", "jr-part-image");
                            __builder2.AddAttribute(439, "b-wb7wplsm7g");
                            __builder2.OpenElement(440, "img");
                            // partImage is the string stored for the part and is used directly as
                            // the image source.
                            __builder2.AddAttribute(441, "src", partImage);
                            // The alt attribute is added with no text, which marks the picture as
                            // decorative for screen readers; the markers carry the step names
                            // instead.
                            __builder2.AddAttribute(442, "alt");
                            // draggable false stops the browser from starting an image drag when
                            // the operator presses on the picture near a marker.
                            __builder2.AddAttribute(443, "draggable", "false");
                            __builder2.AddAttribute(444, "b-wb7wplsm7g");
                            __builder2.CloseElement();
                            // Markers are placed only for Measurement steps on the same part.
                            // Series and other kinds never get a marker on the picture.
                            foreach (var (item, i) in _steps.Select((x, i) => (x, i))
                                                            .Where(x => x.x.Node.Kind == JobNodeKind.Position &&
                                                                        x.x.Group?.PartId is { } part && part == step.Group?.PartId))
                            {
                                // Markers are buttons placed over the picture, so clicking one
                                // navigates just like the rail.
                                __builder2.OpenElement(445, "button");
                                // The marker of the shown step gets the current class and every
                                // marker its state class, as on the rail.
                                __builder2.AddAttribute(446, "class", "jr-marker " + (i == _current ? "current" : "") + " " + StepStateClass(item.Node));
                                // Marker positions come from the step's point through Percent, so
                                // the point is relative to the image size, not in pixels.
                                __builder2.AddAttribute(447, "style", "left: " + Percent(item.Point.X) + "; top: " + Percent(item.Point.Y));
                                __builder2.AddAttribute(448, "title", item.Name);
                                // Select runs before Where, so i is the index in the full _steps
                                // list, not in the filtered markers. For example, if only steps 2
                                // and 5 belong to this part, their markers call MoveTo(2) and
                                // MoveTo(5).
                                __builder2.AddAttribute(449, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(() => MoveTo(i))));
                                __builder2.AddAttribute(450, "b-wb7wplsm7g");
                                // The marker shows the step's position within its group, 1-based,
                                // not its overall step number.
                                __builder2.AddContent(451, item.IndexInGroup + 1);
                                __builder2.CloseElement();
                            }
                            // Closing the image container after the markers keeps them inside it,
                            // so their percentage positions refer to the picture box.
                            __builder2.CloseElement();
                        }
                        // The counter is drawn whether or not a part picture was found.
                        __builder2.OpenElement(452, "div");
                        __builder2.AddAttribute(453, "class", "jr-counter");
                        __builder2.AddAttribute(454, "b-wb7wplsm7g");
                        __builder2.OpenElement(455, "strong");
                        __builder2.AddAttribute(456, "b-wb7wplsm7g");
                        // The counter shows readings taken against RepeatCount.
                        __builder2.AddContent(457, result.MeasurementIds.Count);
                        __builder2.CloseElement();
                        __builder2.OpenElement(458, "span");
                        __builder2.AddAttribute(459, "b-wb7wplsm7g");
                        __builder2.AddContent(460, "/ ");
                        // RepeatCount is the target, so after two of three readings the counter
                        // reads "2 / 3".
                        __builder2.AddContent(461, node.RepeatCount);
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(462, "\r\n                                        ");
                        __builder2.OpenElement(463, "small");
                        __builder2.AddAttribute(464, "b-wb7wplsm7g");
                        __builder2.AddContent(465, (string)((IStringLocalizer)L)["Readings at this point"]);
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        break;

                    // ---- Measurement series: a count target, optionally with a chart ----
                    case JobNodeKind.Series:
                        // The series body holds the big counter and, when ChartOf returns a chart,
                        // a line with mean, min and max above a sparkline of its values.
                        __builder2.OpenElement(466, "div");
                        __builder2.AddAttribute(467, "class", "jr-series");
                        __builder2.AddAttribute(468, "b-wb7wplsm7g");
                        __builder2.OpenElement(469, "div");
                        // complete gives the counter the done class, using the value worked out
                        // once for this render.
                        __builder2.AddAttribute(470, "class", "jr-counter big " + (complete ? "done" : ""));
                        __builder2.AddAttribute(471, "b-wb7wplsm7g");
                        __builder2.OpenElement(472, "strong");
                        __builder2.AddAttribute(473, "b-wb7wplsm7g");
                        // The count is the number of measurement ids stored for this node, one per
                        // reading.
                        __builder2.AddContent(474, result.MeasurementIds.Count);
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(475, "\r\n                                        ");
                        __builder2.OpenElement(476, "span");
                        __builder2.AddAttribute(477, "b-wb7wplsm7g");
                        // SeriesTarget gives the target text shown beside the count.
                        __builder2.AddContent(478, SeriesTarget(node));
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(479, "\r\n                                        ");
                        __builder2.OpenElement(480, "small");
                        __builder2.AddAttribute(481, "b-wb7wplsm7g");
                        // "Enough readings" appears only once the step is complete and has no
                        // maximum, which means more readings may still be added.
                        __builder2.AddContent(482, (string)(complete && node.MaxCount is null
                            ? ((IStringLocalizer)L)["Enough readings – add more or continue"]
                            : ((IStringLocalizer)L)["Readings"]));
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        // The chart block is drawn only when ChartOf returns something for this
                        // step.
                        if (ChartOf(step) is { } chart)
                        {
                            __builder2.OpenElement(483, "div");
                            __builder2.AddAttribute(484, "class", "jr-chart");
                            __builder2.AddAttribute(485, "b-wb7wplsm7g");
                            __builder2.OpenElement(486, "div");
                            __builder2.AddAttribute(487, "class", "jr-chart-head");
                            __builder2.AddAttribute(488, "b-wb7wplsm7g");
                            __builder2.OpenElement(489, "span");
                            __builder2.AddAttribute(490, "b-wb7wplsm7g");
                            // The chart label heads the block and also becomes the sparkline's
                            // accessible name.
                            __builder2.AddContent(491, chart.Label);
                            __builder2.CloseElement();
                            __builder2.AddMarkupContent(492, "\r\n                                                ");
                            __builder2.OpenElement(493, "span");
                            __builder2.AddAttribute(494, "class", "jr-muted");
                            __builder2.AddAttribute(495, "b-wb7wplsm7g");
                            __builder2.AddContent(496, (string)((IStringLocalizer)L)["Mean"]);
                            __builder2.AddContent(497, " ");
                            // Average, Min and Max throw on an empty list, so any chart that
                            // ChartOf returns must hold at least one value.
                            __builder2.AddContent(498, JobText.Number(chart.Values.Average()));
                            __builder2.AddMarkupContent(499, " · ");
                            __builder2.AddContent(500, (string)((IStringLocalizer)L)["Min"]);
                            __builder2.AddContent(501, " ");
                            // Min and Max scan the same Values list as the mean; with a single
                            // value all three show that value.
                            __builder2.AddContent(502, JobText.Number(chart.Values.Min()));
                            __builder2.AddMarkupContent(503, " · ");
                            __builder2.AddContent(504, (string)((IStringLocalizer)L)["Max"]);
                            __builder2.AddContent(505, " ");
                            __builder2.AddContent(506, JobText.Number(chart.Values.Max()));
                            __builder2.CloseElement();
                            __builder2.CloseElement();
                            __builder2.AddMarkupContent(507, "\r\n                                            ");
                            // The sparkline gets the raw values together with the band edges from
                            // the chart record.
                            __builder2.OpenComponent<Zalralix.Components.Jobs.Sparkline>(508);
                            __builder2.AddComponentParameter(509, "Values", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IReadOnlyList<double>>(chart.Values));
                            // Either band edge may be null, which means the band is open on that
                            // side.
                            __builder2.AddComponentParameter(510, "BandLower", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<double?>(chart.Lower));
                            __builder2.AddComponentParameter(511, "BandUpper", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<double?>(chart.Upper));
                            // The chart label doubles as the sparkline's aria label.
                            __builder2.AddComponentParameter(512, "AriaLabel", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(chart.Label));
                            __builder2.CloseComponent();
                            __builder2.CloseElement();
                        }
                        __builder2.CloseElement();
                        break;

                    // ---- Question steps ------------------------------------------------
                    case JobNodeKind.Decision:
                        // The check body depends on node.Check: a plain done button, a confirm
                        // box, Yes and No, a list of choices, or a number or text form.
                        __builder2.OpenElement(513, "div");
                        __builder2.AddAttribute(514, "class", "jr-check");
                        __builder2.AddAttribute(515, "b-wb7wplsm7g");
                        switch (node.Check)
                        {
                            case JobCheckKind.None:
                                __builder2.OpenElement(516, "button");
                                // The done class follows complete, so the button looks finished
                                // once the step counts as complete; it stays clickable and calls
                                // CompleteStep again when pressed.
                                __builder2.AddAttribute(517, "class", "primary jr-big " + (complete ? "done" : ""));
                                // Confirm steps are finished by the button alone; there is no
                                // stored answer.
                                __builder2.AddAttribute(518, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(CompleteStep)));
                                __builder2.AddAttribute(519, "b-wb7wplsm7g");
                                __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(520);
                                __builder2.AddComponentParameter(521, "Name", "check");
                                __builder2.AddComponentParameter(522, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(20));
                                __builder2.CloseComponent();
                                __builder2.AddContent(523, " ");
                                // Before completion the label invites moving on; afterwards it
                                // reads only "Done".
                                __builder2.AddContent(524, (string)(complete ? ((IStringLocalizer)L)["Done"] : ((IStringLocalizer)L)["Done, continue"]));
                                __builder2.CloseElement();
                                break;
                            case JobCheckKind.Confirm:
                                __builder2.OpenElement(525, "button");
                                // A confirm box counts as ticked only when the stored value is the
                                // string "true".
                                __builder2.AddAttribute(526, "class", "jr-confirm " + (result.Value == "true" ? "on" : ""));
                                // Ticking a confirm box goes through the same AnswerYes()
                                // path as a Yes answer.
                                __builder2.AddAttribute(527, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(() => AnswerYes())));
                                __builder2.AddAttribute(528, "b-wb7wplsm7g");
                                // The box is a span inside the button, so the whole button is the
                                // click target.
                                __builder2.OpenElement(529, "span");
                                __builder2.AddAttribute(530, "class", "jr-confirm-box");
                                __builder2.AddAttribute(531, "b-wb7wplsm7g");
                                __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(532);
                                __builder2.AddComponentParameter(533, "Name", "check");
                                __builder2.AddComponentParameter(534, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(22));
                                __builder2.CloseComponent();
                                __builder2.CloseElement();
                                __builder2.AddMarkupContent(535, "\r\n                                                ");
                                __builder2.OpenElement(536, "span");
                                __builder2.AddAttribute(537, "b-wb7wplsm7g");
                                // The same exact "true" comparison drives both the on class and
                                // this label.
                                __builder2.AddContent(538, (string)(result.Value == "true" ? ((IStringLocalizer)L)["Confirmed"] : ((IStringLocalizer)L)["Confirm"]));
                                __builder2.CloseElement();
                                __builder2.CloseElement();
                                break;
                            case JobCheckKind.YesNo:
                                __builder2.OpenElement(539, "div");
                                // The extra two class sets the Yes and No pair apart from the
                                // Choice list, which uses the plain answers class.
                                __builder2.AddAttribute(540, "class", "jr-answers two");
                                __builder2.AddAttribute(541, "b-wb7wplsm7g");
                                __builder2.OpenElement(542, "button");
                                // AnswerClass adds per-answer styling, separate from the "on"
                                // marker for the chosen answer.
                                __builder2.AddAttribute(543, "class", "jr-answer " + (result.Value == "yes" ? "on" : "") + " " + AnswerClass(node, "yes"));
                                // Yes calls AnswerYes, the same method the confirm box uses.
                                __builder2.AddAttribute(544, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(() => AnswerYes())));
                                __builder2.AddAttribute(545, "b-wb7wplsm7g");
                                __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(546);
                                __builder2.AddComponentParameter(547, "Name", "thumbs-up");
                                __builder2.AddComponentParameter(548, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(22));
                                __builder2.CloseComponent();
                                __builder2.AddContent(549, " ");
                                __builder2.AddContent(550, (string)((IStringLocalizer)L)["Yes"]);
                                __builder2.CloseElement();
                                __builder2.AddMarkupContent(551, "\r\n                                                ");
                                __builder2.OpenElement(552, "button");
                                // The No button is on only when the stored value is exactly "no";
                                // AnswerClass receives "no" for its styling.
                                __builder2.AddAttribute(553, "class", "jr-answer " + (result.Value == "no" ? "on" : "") + " " + AnswerClass(node, "no"));
                                __builder2.AddAttribute(554, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(() => AnswerNo())));
                                __builder2.AddAttribute(555, "b-wb7wplsm7g");
                                __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(556);
                                __builder2.AddComponentParameter(557, "Name", "thumbs-down");
                                __builder2.AddComponentParameter(558, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(22));
                                __builder2.CloseComponent();
                                __builder2.AddContent(559, " ");
                                __builder2.AddContent(560, (string)((IStringLocalizer)L)["No"]);
                                __builder2.CloseElement();
                                __builder2.CloseElement();
                                break;
                            case JobCheckKind.Choice:
                                __builder2.OpenElement(561, "div");
                                __builder2.AddAttribute(562, "class", "jr-answers");
                                __builder2.AddAttribute(563, "b-wb7wplsm7g");
                                // Choices come from node.Choices in template order, each becoming
                                // one answer button.
                                foreach (var choice in node.Choices)
                                {
                                    __builder2.OpenElement(564, "button");
                                    // The on class needs an exact match between the stored value
                                    // and the choice text, case included.
                                    __builder2.AddAttribute(565, "class", "jr-answer " + (result.Value == choice ? "on" : "") + " " + AnswerClass(node, choice));
                                    // Picking a choice completes the step right away with that
                                    // choice as its value.
                                    __builder2.AddAttribute(566, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(() => Answer(choice))));
                                    __builder2.AddAttribute(567, "b-wb7wplsm7g");
                                    // The choice text is both the label and the value passed to
                                    // Answer.
                                    __builder2.AddContent(568, choice);
                                    __builder2.CloseElement();
                                }
                                __builder2.CloseElement();
                                break;
                            case JobCheckKind.Number:
                                // The number answer sits in its own small form, so Enter in the
                                // box submits it through SubmitTextAnswer.
                                __builder2.OpenElement(569, "form");
                                __builder2.AddAttribute(570, "class", "jr-inline-form");
                                // Number and text answers share SubmitTextAnswer; only the input's
                                // keyboard hint and the formatting of the saved value differ.
                                __builder2.AddAttribute(571, "onsubmit", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.EventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(SubmitTextAnswer)));
                                global::Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventPreventDefaultAttribute(__builder2, 572, "onsubmit", true);
                                __builder2.AddAttribute(573, "b-wb7wplsm7g");
                                __builder2.OpenElement(574, "input");
                                __builder2.AddAttribute(575, "type", "text");
                                __builder2.AddAttribute(576, "inputmode", "decimal");
                                __builder2.AddAttribute(577, "class", "jr-big-input");
                                // An unsent draft takes priority over the saved value. While
                                // _answerDraft is null, the saved value is shown formatted through
                                // AnswerText.
                                __builder2.AddAttribute(578, "value", _answerDraft ?? AnswerText(node, result.Value));
                                // The placeholder shows 0 while the box is empty; it is not a
                                // stored value.
                                __builder2.AddAttribute(579, "placeholder", "0");
                                // Unlike the header fields, a null event value is kept as null
                                // here, which leaves no draft and lets the saved value show again.
                                // The draft is one field for the whole view, not kept per step.
                                __builder2.AddAttribute(580, "oninput", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Action<global::Microsoft.AspNetCore.Components.ChangeEventArgs>>(e => _answerDraft = e.Value?.ToString())));
                                __builder2.AddAttribute(581, "b-wb7wplsm7g");
                                __builder2.CloseElement();
                                __builder2.AddMarkupContent(582, "\r\n                                                ");
                                __builder2.OpenElement(583, "button");
                                // The Save button submits the small form; it has no disabled
                                // state.
                                __builder2.AddAttribute(584, "type", "submit");
                                __builder2.AddAttribute(585, "class", "primary jr-big");
                                __builder2.AddAttribute(586, "b-wb7wplsm7g");
                                __builder2.AddContent(587, (string)((IStringLocalizer)L)["Save"]);
                                __builder2.CloseElement();
                                __builder2.CloseElement();
                                break;
                            // Every other check kind gets the text form, built like the number
                            // form but without the decimal keyboard hint or AnswerText formatting.
                            default:
                                __builder2.OpenElement(588, "form");
                                __builder2.AddAttribute(589, "class", "jr-inline-form");
                                __builder2.AddAttribute(590, "onsubmit", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.EventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(SubmitTextAnswer)));
                                global::Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventPreventDefaultAttribute(__builder2, 591, "onsubmit", true);
                                __builder2.AddAttribute(592, "b-wb7wplsm7g");
                                __builder2.OpenElement(593, "input");
                                __builder2.AddAttribute(594, "type", "text");
                                __builder2.AddAttribute(595, "class", "jr-big-input");
                                // Text answers show the raw saved value when there is no draft.
                                __builder2.AddAttribute(596, "value", _answerDraft ?? result.Value);
                                __builder2.AddAttribute(597, "oninput", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Action<global::Microsoft.AspNetCore.Components.ChangeEventArgs>>(e => _answerDraft = e.Value?.ToString())));
                                __builder2.AddAttribute(598, "b-wb7wplsm7g");
                                __builder2.CloseElement();
                                __builder2.AddMarkupContent(599, "\r\n                                                ");
                                __builder2.OpenElement(600, "button");
                                // Save submits the text form to the same SubmitTextAnswer handler.
                                __builder2.AddAttribute(601, "type", "submit");
                                __builder2.AddAttribute(602, "class", "primary jr-big");
                                __builder2.AddAttribute(603, "b-wb7wplsm7g");
                                __builder2.AddContent(604, (string)((IStringLocalizer)L)["Save"]);
                                __builder2.CloseElement();
                                __builder2.CloseElement();
                                break;
                        }
                        __builder2.CloseElement();
                        break;

                    // ---- Image analysis -------------------------------------------
                    case JobNodeKind.ImageAnalysis:
                        // The analysis body shows at most one banner, then the photo action and
                        // image count, then the last error for this step and any analysis values.
                        __builder2.OpenElement(605, "div");
                        __builder2.AddAttribute(606, "class", "jr-analysis");
                        __builder2.AddAttribute(607, "b-wb7wplsm7g");
                        // With neither a recipe nor an AI model, the photo is still taken and
                        // kept; only the analysis is left out.
                        if (node.RecipeId is null && node.AiModelId is null)
                        {
                            __builder2.OpenElement(608, "div");
                            __builder2.AddAttribute(609, "class", "jr-banner");
                            __builder2.AddAttribute(610, "b-wb7wplsm7g");
                            __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(611);
                            __builder2.AddComponentParameter(612, "Name", "info");
                            __builder2.AddComponentParameter(613, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(16));
                            __builder2.CloseComponent();
                            __builder2.AddContent(614, " ");
                            __builder2.AddContent(615, (string)((IStringLocalizer)L)["No analysis is set for this step yet; the photo is kept with the job."]);
                            __builder2.CloseElement();
                        }
                        else if (!Analysis.IsAvailable)
                        {
                            // This banner appears only when the step has a recipe or AI model but
                            // Analysis.IsAvailable is false; the actions below are still drawn.
                            __builder2.OpenElement(616, "div");
                            __builder2.AddAttribute(617, "class", "jr-banner");
                            __builder2.AddAttribute(618, "b-wb7wplsm7g");
                            __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(619);
                            __builder2.AddComponentParameter(620, "Name", "triangle-alert");
                            __builder2.AddComponentParameter(621, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(16));
                            __builder2.CloseComponent();
                            __builder2.AddContent(622, " ");
                            __builder2.AddContent(623, (string)((IStringLocalizer)L)["Image analysis runs in the Windows desktop app."]);
                            __builder2.CloseElement();
                        }
                        // The actions row holds the photo button, when the step takes photos, and
                        // the image count.
                        __builder2.OpenElement(624, "div");
                        __builder2.AddAttribute(625, "class", "jr-analysis-actions");
                        __builder2.AddAttribute(626, "b-wb7wplsm7g");
                        // The photo button appears only for camera-sourced steps.
                        if (node.ImageSource == JobImageSource.Photo)
                        {
                            __builder2.OpenElement(627, "button");
                            __builder2.AddAttribute(628, "class", "primary jr-big");
                            // The button is disabled while busy or once the image count target is
                            // reached.
                            __builder2.AddAttribute(629, "disabled", _busy || IsFull(node));
                            __builder2.AddAttribute(630, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(AnalysePhoto)));
                            __builder2.AddAttribute(631, "b-wb7wplsm7g");
                            __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(632);
                            __builder2.AddComponentParameter(633, "Name", "camera");
                            __builder2.AddComponentParameter(634, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(20));
                            __builder2.CloseComponent();
                            __builder2.AddContent(635, " ");
                            // The label switches to "Analysing…" while _busy is set, the same flag
                            // that disables the button.
                            __builder2.AddContent(636, (string)(_busy ? ((IStringLocalizer)L)["Analysing…"] : ((IStringLocalizer)L)["Take or choose photo"]));
                            __builder2.CloseElement();
                        }
                        // The image count is shown for every image analysis step, whatever its
                        // image source.
                        __builder2.OpenElement(637, "span");
                        __builder2.AddAttribute(638, "class", "jr-muted");
                        __builder2.AddAttribute(639, "b-wb7wplsm7g");
                        // The plural form follows RepeatCount, the target, not the number of
                        // images taken so far. For example, "0 of 1 image" against "2 of 3
                        // images".
                        __builder2.AddContent(640, (string)((IStringLocalizer)L).PluralFormat(node.RepeatCount,
                            "{0} of {1} image", "{0} of {1} images",
                            result.MeasurementIds.Count, node.RepeatCount));
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        // An analysis error is shown only on the step that produced it, so it
                        // disappears after moving to another step.
                        if (_lastAnalysis is { Error: { } lastError } && _lastAnalysisNode == node.NodeId)
                        {
                            // The error block takes the error class and shows lastError, the Error
                            // of _lastAnalysis bound by the pattern above.
                            __builder2.OpenElement(641, "div");
                            __builder2.AddAttribute(642, "class", "jr-analysis-result error");
                            __builder2.AddAttribute(643, "b-wb7wplsm7g");
                            __builder2.OpenElement(644, "span");
                            __builder2.AddAttribute(645, "b-wb7wplsm7g");
                            __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(646);
                            __builder2.AddComponentParameter(647, "Name", "circle-alert");
                            __builder2.AddComponentParameter(648, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(15));
                            __builder2.CloseComponent();
                            __builder2.AddContent(649, " ");
                            // lastError is written as text, so its content is not treated as
                            // markup.
                            __builder2.AddContent(650, lastError);
                            __builder2.CloseElement();
                            __builder2.CloseElement();
                        }
                        // AnalysisValues is called twice, once for the check and once for the
                        // loop, so it must return the same items each time.
                        if (AnalysisValues(step).Any())
                        {
                            // Analysis values sit in one result block, each shown as a metric
                            // name, a value and a unit.
                            __builder2.OpenElement(651, "div");
                            __builder2.AddAttribute(652, "class", "jr-analysis-result");
                            __builder2.AddAttribute(653, "b-wb7wplsm7g");
                            foreach (var (metric, value, unit) in AnalysisValues(step))
                            {
                                __builder2.OpenElement(654, "span");
                                __builder2.AddAttribute(655, "class", "jr-value");
                                __builder2.AddAttribute(656, "b-wb7wplsm7g");
                                __builder2.OpenElement(657, "small");
                                __builder2.AddAttribute(658, "b-wb7wplsm7g");
                                __builder2.AddContent(659, metric);
                                __builder2.CloseElement();
                                __builder2.OpenElement(660, "strong");
                                __builder2.AddAttribute(661, "b-wb7wplsm7g");
                                // The value is shown as AnalysisValues gives it; no formatting is
                                // applied here.
                                __builder2.AddContent(662, value);
                                __builder2.CloseElement();
                                __builder2.AddContent(663, " ");
                                __builder2.AddContent(664, unit);
                                __builder2.CloseElement();
                            }
                            __builder2.CloseElement();
                        }
                        __builder2.CloseElement();
                        break;
                }
                // The rule block is drawn only when the step has rules. Each rule shows its
                // bounds, its value and its verdict, or pending while it is not judged.
                if (StepRules(step).Any())
                {
                    // Only the current step's rules are listed here; job and group rules appear on
                    // the summary instead.
                    __builder2.OpenElement(665, "div");
                    __builder2.AddAttribute(666, "class", "jr-rules");
                    __builder2.AddAttribute(667, "b-wb7wplsm7g");
                    // StepRules yields (rule, result, bounds) triples; result and bounds may be
                    // null, which the lines below handle.
                    foreach (var (rule, rule_result, bounds) in StepRules(step))
                    {
                        __builder2.OpenElement(668, "div");
                        // A null verdict gives the neutral class, so unjudged rules are not
                        // coloured as a pass or a fail.
                        __builder2.AddAttribute(669, "class", "jr-rule " + VerdictClass(rule_result?.Verdict));
                        __builder2.AddAttribute(670, "b-wb7wplsm7g");
                        __builder2.OpenElement(671, "span");
                        __builder2.AddAttribute(672, "class", "jr-rule-name");
                        __builder2.AddAttribute(673, "b-wb7wplsm7g");
                        // RuleName gives the rule's display name, with the bounds text beneath it
                        // when there is one.
                        __builder2.AddContent(674, RuleName(rule));
                        if (bounds is not null)
                        {
                            __builder2.OpenElement(675, "small");
                            __builder2.AddAttribute(676, "b-wb7wplsm7g");
                            __builder2.AddContent(677, bounds);
                            __builder2.CloseElement();
                        }
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(678, "\r\n                                        ");
                        __builder2.OpenElement(679, "span");
                        __builder2.AddAttribute(680, "class", "jr-rule-value");
                        __builder2.AddAttribute(681, "b-wb7wplsm7g");
                        // RuleValue receives the rule and its result, which is null for a rule not
                        // judged yet.
                        __builder2.AddContent(682, RuleValue(rule, rule_result));
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(683, "\r\n                                        ");
                        __builder2.OpenComponent<Zalralix.Components.Jobs.VerdictBadge>(684);
                        __builder2.AddComponentParameter(685, "Verdict", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Jalsavo.DataVault.Entities.Business.Jobs.JobVerdict?>(rule_result?.Verdict));
                        __builder2.AddComponentParameter(686, "IconOnly", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                        __builder2.AddComponentParameter(687, "ShowPending", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                        // The tooltip uses the verdict enum's member name as text, not a localized
                        // label; only the missing-verdict case goes through the localizer.
                        __builder2.AddComponentParameter(688, "Title", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(
                            rule_result?.Verdict?.ToString() ?? (string)((IStringLocalizer)L)["Not judged yet"]));
                        __builder2.CloseComponent();
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                }
                // The extras row collects photos, the add-photo button and the notes box, and is
                // drawn for every step kind.
                __builder2.OpenElement(689, "div");
                __builder2.AddAttribute(690, "class", "jr-extras");
                __builder2.AddAttribute(691, "b-wb7wplsm7g");
                __builder2.OpenElement(692, "div");
                __builder2.AddAttribute(693, "class", "jr-photos");
                __builder2.AddAttribute(694, "b-wb7wplsm7g");
                // Each photo id in the result gets a thumbnail and a remove button.
                foreach (var photoId in result.PhotoFileIds)
                {
                    __builder2.OpenElement(695, "span");
                    __builder2.AddAttribute(696, "class", "jr-photo");
                    __builder2.AddAttribute(697, "b-wb7wplsm7g");
                    __builder2.OpenComponent<Zalralix.Components.AsyncImage>(698);
                    // Photos are referred to by id only, with an empty file name.
                    __builder2.AddComponentParameter(699, "FileRef", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Jalsavo.DataVault.Entities.Business.CompactMeasurement.FileReference>(new FileReference(photoId, "", "", null)));
                    // Thumbnails are requested at 84 by 64, passed to AsyncImage as strings.
                    __builder2.AddComponentParameter(700, "Width", "84");
                    __builder2.AddComponentParameter(701, "Height", "64");
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(702, "\r\n                                        ");
                    __builder2.OpenElement(703, "button");
                    __builder2.AddAttribute(704, "class", "jr-photo-remove");
                    __builder2.AddAttribute(705, "title", (string)((IStringLocalizer)L)["Remove"]);
                    // photoId is a fresh foreach variable per photo, so each remove button passes
                    // its own id to RemovePhoto.
                    __builder2.AddAttribute(706, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(() => RemovePhoto(photoId))));
                    __builder2.AddAttribute(707, "b-wb7wplsm7g");
                    __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(708);
                    __builder2.AddComponentParameter(709, "Name", "x");
                    __builder2.AddComponentParameter(710, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(12));
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                __builder2.OpenElement(711, "button");
                // The "required" mark shows only while a required photo is still missing.
                __builder2.AddAttribute(712, "class", "jr-photo-add " + (node.PhotoRequired && result.PhotoFileIds.Count == 0 ? "required" : ""));
                // AddPhoto runs whatever PhotoRequired says; the flag only changes the label and
                // the required mark.
                __builder2.AddAttribute(713, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(AddPhoto)));
                __builder2.AddAttribute(714, "b-wb7wplsm7g");
                __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(715);
                __builder2.AddComponentParameter(716, "Name", "camera");
                __builder2.AddComponentParameter(717, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(18));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(718, "\r\n                                    ");
                __builder2.OpenElement(719, "span");
                __builder2.AddAttribute(720, "b-wb7wplsm7g");
                // The label reads "Photo required" while the flag is set, even after photos exist;
                // only the required class above goes away once a photo is added.
                __builder2.AddContent(721, (string)(node.PhotoRequired ? ((IStringLocalizer)L)["Photo required"] : ((IStringLocalizer)L)["Photo"]));
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(722, "\r\n                            ");
                __builder2.OpenElement(723, "textarea");
                __builder2.AddAttribute(724, "class", "jr-notes");
                __builder2.AddAttribute(725, "rows", "2");
                __builder2.AddAttribute(726, "placeholder", (string)((IStringLocalizer)L)["Notes on this step"]);
                // The box shows the stored notes; text typed since the last change event exists
                // only in the browser until the change fires.
                __builder2.AddAttribute(727, "value", result.Notes);
                // Notes are saved on change (on leaving the box), not on every keystroke, and each
                // change persists the whole job.
                __builder2.AddAttribute(728, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, new global::System.Func<Microsoft.AspNetCore.Components.ChangeEventArgs, System.Threading.Tasks.Task>(async e => await SaveNotes((string?)e.Value ?? ""))));
                __builder2.AddAttribute(729, "b-wb7wplsm7g");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(730, "\r\n\r\n                    ");
                // The capture section is drawn for every step in the run view; its content depends
                // on IsMeasuring.
                __builder2.OpenElement(731, "section");
                __builder2.AddAttribute(732, "class", "jr-capture");
                __builder2.AddAttribute(733, "b-wb7wplsm7g");
                // The capture column with instrument, manual entry and readings appears only for
                // measuring steps. Other steps get a short tip.
                if (IsMeasuring(node))
                {
                    // The instrument card shows the device class tag, then either why no device
                    // can be used or the device with the Measure button.
                    __builder2.OpenElement(734, "div");
                    __builder2.AddAttribute(735, "class", "jr-card");
                    __builder2.AddAttribute(736, "b-wb7wplsm7g");
                    __builder2.OpenElement(737, "div");
                    __builder2.AddAttribute(738, "class", "jr-card-head");
                    __builder2.AddAttribute(739, "b-wb7wplsm7g");
                    __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(740);
                    __builder2.AddComponentParameter(741, "Name", "gauge");
                    __builder2.AddComponentParameter(742, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(16));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(743, "\r\n                                    ");
                    __builder2.OpenElement(744, "strong");
                    __builder2.AddAttribute(745, "b-wb7wplsm7g");
                    __builder2.AddContent(746, (string)((IStringLocalizer)L)["Instrument"]);
                    __builder2.CloseElement();
                    // The tag appears only when the step asks for a particular device class.
                    if (DeviceClassOf(step) is { } deviceClass)
                    {
                        __builder2.OpenElement(747, "span");
                        __builder2.AddAttribute(748, "class", "jr-tag");
                        __builder2.AddAttribute(749, "b-wb7wplsm7g");
                        // JobDevices.Title turns the device class into display text with the
                        // localizer L.
                        __builder2.AddContent(750, JobDevices.Title(deviceClass, L));
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                    // When Elements Hub is unavailable, no device controls are drawn at all.
                    // Manual entry is the only way to add readings.
                    if (!ElementsHub.IsAvailable)
                    {
                        __builder2.OpenElement(751, "p");
                        __builder2.AddAttribute(752, "class", "jr-muted");
                        __builder2.AddAttribute(753, "b-wb7wplsm7g");
                        __builder2.AddContent(754, (string)((IStringLocalizer)L)["Instruments connect through Elements Hub, which is not available here. Enter values by hand."]);
                        __builder2.CloseElement();
                    }
                    else if (CandidateDevices(step).Count == 0)
                    {
                        // Reaching this branch means Elements Hub is available but no candidate
                        // device fits the step.
                        __builder2.OpenElement(755, "p");
                        __builder2.AddAttribute(756, "class", "jr-muted");
                        __builder2.AddAttribute(757, "b-wb7wplsm7g");
                        // When the step names a device class, the message fills "No {0} is
                        // connected." with that class's title; otherwise the generic message is
                        // shown.
                        __builder2.AddContent(758, (string)(DeviceClassOf(step) is { } wanted
                            ? ((IStringLocalizer)L)["No {0} is connected.", JobDevices.Title(wanted, L)]
                            : ((IStringLocalizer)L)["No device connected."]));
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(759, "\r\n                                    ");
                        __builder2.OpenElement(760, "button");
                        __builder2.AddAttribute(761, "class", "primary jr-full");
                        // OpenHubConnect is wrapped in a lambda that returns its Task, so the
                        // dispatch awaits the connect flow.
                        __builder2.AddAttribute(762, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Func<global::System.Threading.Tasks.Task>>(() => OpenHubConnect())));
                        __builder2.AddAttribute(763, "b-wb7wplsm7g");
                        __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(764);
                        __builder2.AddComponentParameter(765, "Name", "plug-zap");
                        __builder2.AddComponentParameter(766, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(16));
                        __builder2.CloseComponent();
                        __builder2.AddContent(767, " ");
                        __builder2.AddContent(768, (string)((IStringLocalizer)L)["Connect Device"]);
                        __builder2.CloseElement();
                    }
                    else
                    {
                        // The dropdown is shown only when more than one device fits. A single
                        // device is shown by name with a live dot.
                        if (CandidateDevices(step).Count > 1)
                        {
                            // With several candidates a select lists them; its value is the
                            // identifier of SelectedDevice, or null when none is selected.
                            __builder2.OpenElement(769, "select");
                            __builder2.AddAttribute(770, "class", "jr-device");
                            __builder2.AddAttribute(771, "value", SelectedDevice(step)?.Identifier);
                            // Choosing a device is stored per step through SelectDevice.
                            __builder2.AddAttribute(772, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Action<global::Microsoft.AspNetCore.Components.ChangeEventArgs>>(e => OnDeviceChanged(e))));
                            __builder2.AddAttribute(773, "b-wb7wplsm7g");
                            // CandidateDevices is called again for the options, beside the count
                            // checks above, so it has to return the same list within one render.
                            foreach (var device in CandidateDevices(step))
                            {
                                __builder2.OpenElement(774, "option");
                                __builder2.AddAttribute(775, "value", device.Identifier);
                                __builder2.AddAttribute(776, "b-wb7wplsm7g");
                                // Options show device class and serial number joined by a middle
                                // dot; the value is the device Identifier.
                                __builder2.AddContent(777, device.DeviceClass);
                                __builder2.AddMarkupContent(778, " · ");
                                __builder2.AddContent(779, device.SerialNumber);
                                __builder2.CloseElement();
                            }
                            __builder2.CloseElement();
                        }
                        else
                        {
                            // With exactly one candidate no choice is offered, and the name span
                            // shows whatever SelectedDevice returns.
                            __builder2.OpenElement(780, "span");
                            __builder2.AddAttribute(781, "class", "jr-device-name");
                            __builder2.AddAttribute(782, "b-wb7wplsm7g");
                            // The live dot is static markup, drawn whenever this single-device
                            // branch is shown.
                            __builder2.AddMarkupContent(783, "<span class=\"jr-live\" b-wb7wplsm7g></span>");
                            // The null-conditional reads leave the text empty if SelectedDevice
                            // returns null.
                            __builder2.AddContent(784, SelectedDevice(step)?.DeviceClass);
                            __builder2.AddMarkupContent(785, " · ");
                            __builder2.AddContent(786, SelectedDevice(step)?.SerialNumber);
                            __builder2.CloseElement();
                        }
                        __builder2.OpenElement(787, "button");
                        // The busy class marks the button while _triggering is set, alongside the
                        // spinner inside it.
                        __builder2.AddAttribute(788, "class", "primary jr-measure " + (_triggering ? "busy" : ""));
                        // Measuring is blocked while a trigger is in flight, once the target count
                        // is reached, or when the job is not running.
                        __builder2.AddAttribute(789, "disabled", _triggering || IsFull(node) || !IsRunning);
                        // TriggerMeasurement is also the handler of the footer's Measure button.
                        __builder2.AddAttribute(790, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(TriggerMeasurement)));
                        __builder2.AddAttribute(791, "b-wb7wplsm7g");
                        // While a trigger is running the spinner takes the place of the crosshair
                        // icon.
                        if (_triggering)
                        {
                            __builder2.OpenComponent<CorUI.Controls.Spinner>(792);
                            __builder2.CloseComponent();
                        }
                        else
                        {
                            __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(793);
                            __builder2.AddComponentParameter(794, "Name", "crosshair");
                            __builder2.AddComponentParameter(795, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(22));
                            __builder2.CloseComponent();
                        }
                        __builder2.OpenElement(796, "span");
                        __builder2.AddAttribute(797, "b-wb7wplsm7g");
                        // IsFull is checked first, so a full step reads "All readings taken" even
                        // while _triggering is set; otherwise the label shows "Measuring..."
                        // during a trigger and "Measure" at rest.
                        __builder2.AddContent(798, (string)(IsFull(node) ? ((IStringLocalizer)L)["All readings taken"] :
                            _triggering ? ((IStringLocalizer)L)["Measuring..."] : ((IStringLocalizer)L)["Measure"]));
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(799, "\r\n                                    ");
                        // The hint names three ways to take a reading; the space bar path runs
                        // through the container's key handler.
                        __builder2.OpenElement(800, "span");
                        __builder2.AddAttribute(801, "class", "jr-hint");
                        __builder2.AddAttribute(802, "b-wb7wplsm7g");
                        __builder2.AddContent(803, (string)((IStringLocalizer)L)["Press Measure, the space bar or the button on the instrument."]);
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                    // Image analysis steps count as measuring but get no manual value entry; their
                    // values come from the analysis.
                    if (node.Kind != JobNodeKind.ImageAnalysis)
                    {
                        // details makes the manual panel collapsible in the browser itself,
                        // without any handler here.
                        __builder2.OpenElement(804, "details");
                        __builder2.AddAttribute(805, "class", "jr-card");
                        // The manual panel starts open when no instrument can be used, so typing
                        // is the obvious way forward.
                        __builder2.AddAttribute(806, "open", !ElementsHub.IsAvailable || CandidateDevices(step).Count == 0);
                        __builder2.AddAttribute(807, "b-wb7wplsm7g");
                        // The summary element is the visible, clickable heading of the panel.
                        __builder2.OpenElement(808, "summary");
                        __builder2.AddAttribute(809, "b-wb7wplsm7g");
                        __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(810);
                        __builder2.AddComponentParameter(811, "Name", "keyboard");
                        __builder2.AddComponentParameter(812, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(16));
                        __builder2.CloseComponent();
                        __builder2.AddContent(813, " ");
                        __builder2.OpenElement(814, "strong");
                        __builder2.AddAttribute(815, "b-wb7wplsm7g");
                        __builder2.AddContent(816, (string)((IStringLocalizer)L)["Enter values"]);
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(817, "\r\n                                    ");
                        // The manual form is submitted by Add reading or by Enter in a value box,
                        // and AddManualReading handles the submit.
                        __builder2.OpenElement(818, "form");
                        __builder2.AddAttribute(819, "class", "jr-manual");
                        __builder2.AddAttribute(820, "onsubmit", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.EventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(AddManualReading)));
                        global::Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventPreventDefaultAttribute(__builder2, 821, "onsubmit", true);
                        __builder2.AddAttribute(822, "b-wb7wplsm7g");
                        // ManualMetrics gives the metrics that can be typed for this step, each
                        // with Id, Label and Unit.
                        foreach (var metric in ManualMetrics(step))
                        {
                            __builder2.OpenElement(823, "label");
                            __builder2.AddAttribute(824, "b-wb7wplsm7g");
                            __builder2.OpenElement(825, "span");
                            __builder2.AddAttribute(826, "b-wb7wplsm7g");
                            __builder2.AddContent(827, metric.Label);
                            __builder2.AddContent(828, " ");
                            // A non-empty unit is shown in brackets after the label, so a unit of
                            // mm reads [mm]; a null or empty unit adds nothing.
                            __builder2.AddContent(829, metric.Unit is { Length: > 0 } unit ? $"[{unit}]" : "");
                            __builder2.CloseElement();
                            __builder2.AddMarkupContent(830, "\r\n                                                ");
                            __builder2.OpenElement(831, "input");
                            __builder2.AddAttribute(832, "type", "text");
                            __builder2.AddAttribute(833, "inputmode", "decimal");
                            // A metric that has not been typed yet reads as null, which leaves the
                            // input empty.
                            __builder2.AddAttribute(834, "value", _manual.GetValueOrDefault(metric.Id));
                            // Values are kept per metric id as raw text. Parsing happens when the
                            // reading is added.
                            __builder2.AddAttribute(835, "oninput", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Action<global::Microsoft.AspNetCore.Components.ChangeEventArgs>>(e => _manual[metric.Id] = e.Value?.ToString() ?? "")));
                            __builder2.AddAttribute(836, "b-wb7wplsm7g");
                            __builder2.CloseElement();
                            __builder2.CloseElement();
                        }
                        // With no metrics, nothing can be typed in, so a hint replaces the Add
                        // button.
                        if (ManualMetrics(step).Count == 0)
                        {
                            // The hint takes the place of the Add reading button, so the form then
                            // has no way to submit.
                            __builder2.OpenElement(837, "p");
                            __builder2.AddAttribute(838, "class", "jr-muted");
                            __builder2.AddAttribute(839, "b-wb7wplsm7g");
                            __builder2.AddContent(840, (string)((IStringLocalizer)L)["The step names no metrics. Add them in the template designer to type values in."]);
                            __builder2.CloseElement();
                        }
                        else
                        {
                            // Add reading submits the form, running AddManualReading.
                            __builder2.OpenElement(841, "button");
                            __builder2.AddAttribute(842, "type", "submit");
                            __builder2.AddAttribute(843, "class", "jr-full");
                            // The same limits apply as for the instrument: target reached or job
                            // not running.
                            __builder2.AddAttribute(844, "disabled", IsFull(node) || !IsRunning);
                            __builder2.AddAttribute(845, "b-wb7wplsm7g");
                            __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(846);
                            __builder2.AddComponentParameter(847, "Name", "plus");
                            __builder2.AddComponentParameter(848, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(16));
                            __builder2.CloseComponent();
                            __builder2.AddContent(849, " ");
                            __builder2.AddContent(850, (string)((IStringLocalizer)L)["Add reading"]);
                            __builder2.CloseElement();
                        }
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                    }
                    // The readings card shows what is stored for this step: the count, the link to
                    // table measurements, and one row with a remove button per reading.
                    __builder2.OpenElement(851, "div");
                    __builder2.AddAttribute(852, "class", "jr-card");
                    __builder2.AddAttribute(853, "b-wb7wplsm7g");
                    __builder2.OpenElement(854, "div");
                    __builder2.AddAttribute(855, "class", "jr-card-head");
                    __builder2.AddAttribute(856, "b-wb7wplsm7g");
                    __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(857);
                    __builder2.AddComponentParameter(858, "Name", "list");
                    __builder2.AddComponentParameter(859, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(16));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(860, "\r\n                                    ");
                    __builder2.OpenElement(861, "strong");
                    __builder2.AddAttribute(862, "b-wb7wplsm7g");
                    __builder2.AddContent(863, (string)((IStringLocalizer)L)["Readings"]);
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(864, "\r\n                                    ");
                    __builder2.OpenElement(865, "span");
                    __builder2.AddAttribute(866, "class", "jr-tag");
                    __builder2.AddAttribute(867, "b-wb7wplsm7g");
                    // The tag shows how many measurement ids the result holds.
                    __builder2.AddContent(868, result.MeasurementIds.Count);
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(869, "\r\n                                    ");
                    __builder2.OpenComponent<CorUI.Controls.Spacer>(870);
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(871, "\r\n                                    ");
                    __builder2.OpenElement(872, "button");
                    __builder2.AddAttribute(873, "class", "jr-link");
                    // ToggleExisting flips the picker; _showExisting decides the link text and
                    // whether the list below is drawn.
                    __builder2.AddAttribute(874, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(ToggleExisting)));
                    __builder2.AddAttribute(875, "b-wb7wplsm7g");
                    // The link toggles the picker for measurements already in the table.
                    __builder2.AddContent(876, (string)(_showExisting ? ((IStringLocalizer)L)["Close"] : ((IStringLocalizer)L)["From table…"]));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    if (_showExisting)
                    {
                        __builder2.OpenElement(877, "div");
                        __builder2.AddAttribute(878, "class", "jr-existing");
                        __builder2.AddAttribute(879, "b-wb7wplsm7g");
                        // The empty message is shown, and the loop below then runs over no items.
                        if (_existing.Count == 0)
                        {
                            __builder2.OpenElement(880, "p");
                            __builder2.AddAttribute(881, "class", "jr-muted");
                            __builder2.AddAttribute(882, "b-wb7wplsm7g");
                            __builder2.AddContent(883, (string)((IStringLocalizer)L)["No other measurements in the table."]);
                            __builder2.CloseElement();
                        }
                        foreach (var measurement in _existing)
                        {
                            __builder2.OpenElement(884, "button");
                            __builder2.AddAttribute(885, "class", "jr-existing-row");
                            // An existing measurement is added through its Estimated object.
                            __builder2.AddAttribute(886, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(() => AssignExisting(measurement))));
                            __builder2.AddAttribute(887, "b-wb7wplsm7g");
                            __builder2.OpenElement(888, "span");
                            __builder2.AddAttribute(889, "b-wb7wplsm7g");
                            __builder2.AddContent(890, "#");
                            // Rows show the measurement's Index after a "#" and then its Name.
                            __builder2.AddContent(891, measurement.Index);
                            __builder2.CloseElement();
                            __builder2.AddContent(892, " ");
                            __builder2.OpenElement(893, "span");
                            __builder2.AddAttribute(894, "b-wb7wplsm7g");
                            __builder2.AddContent(895, measurement.Name);
                            __builder2.CloseElement();
                            __builder2.AddContent(896, " ");
                            __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(897);
                            __builder2.AddComponentParameter(898, "Name", "plus");
                            __builder2.AddComponentParameter(899, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(14));
                            __builder2.CloseComponent();
                            __builder2.CloseElement();
                        }
                        __builder2.CloseElement();
                    }
                    // With no stored readings the message appears above an empty list block.
                    if (result.MeasurementIds.Count == 0)
                    {
                        __builder2.OpenElement(900, "p");
                        __builder2.AddAttribute(901, "class", "jr-muted");
                        __builder2.AddAttribute(902, "b-wb7wplsm7g");
                        __builder2.AddContent(903, (string)((IStringLocalizer)L)["No readings yet."]);
                        __builder2.CloseElement();
                    }
                    // The list block is written out even when there are no readings.
                    __builder2.OpenElement(904, "div");
                    __builder2.AddAttribute(905, "class", "jr-readings");
                    __builder2.AddAttribute(906, "b-wb7wplsm7g");
                    // Readings are listed newest first, but each keeps its original position
                    // number. For example, with 3 readings the rows show 3, 2, 1.
                    foreach (var (measurementId, index) in result.MeasurementIds.Select((measurementId, index) => (measurementId, index)).Reverse())
                    {
                        __builder2.OpenElement(907, "div");
                        // The reading just added is marked with "flash"; a row's colour follows
                        // the verdict of that single reading.
                        __builder2.AddAttribute(908, "class", "jr-reading " + (measurementId == _flashId ? "flash" : "") + " " + VerdictClass(ReadingVerdict(step, measurementId)));
                        __builder2.AddAttribute(909, "b-wb7wplsm7g");
                        __builder2.OpenElement(910, "span");
                        __builder2.AddAttribute(911, "class", "jr-reading-index");
                        __builder2.AddAttribute(912, "b-wb7wplsm7g");
                        __builder2.AddContent(913, index + 1);
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(914, "\r\n                                            ");
                        __builder2.OpenElement(915, "span");
                        __builder2.AddAttribute(916, "class", "jr-reading-values");
                        __builder2.AddAttribute(917, "b-wb7wplsm7g");
                        // ReadingValues gives label and value pairs for one measurement, shown in
                        // the order it returns them.
                        foreach (var (label, value) in ReadingValues(step, measurementId))
                        {
                            __builder2.OpenElement(918, "span");
                            __builder2.AddAttribute(919, "b-wb7wplsm7g");
                            __builder2.OpenElement(920, "small");
                            __builder2.AddAttribute(921, "b-wb7wplsm7g");
                            __builder2.AddContent(922, label);
                            __builder2.CloseElement();
                            __builder2.AddContent(923, value);
                            __builder2.CloseElement();
                        }
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(924, "\r\n                                            ");
                        __builder2.OpenElement(925, "button");
                        __builder2.AddAttribute(926, "class", "icon");
                        __builder2.AddAttribute(927, "title", (string)((IStringLocalizer)L)["Remove"]);
                        // measurementId is a fresh tuple variable per row, so each remove button
                        // passes its own id to RemoveReading.
                        __builder2.AddAttribute(928, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(() => RemoveReading(measurementId))));
                        __builder2.AddAttribute(929, "b-wb7wplsm7g");
                        __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(930);
                        __builder2.AddComponentParameter(931, "Name", "x");
                        __builder2.AddComponentParameter(932, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(14));
                        __builder2.CloseComponent();
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                else
                {
                    // Steps that take no readings get this tip card in place of the capture tools.
                    __builder2.OpenElement(933, "div");
                    __builder2.AddAttribute(934, "class", "jr-card jr-card-tip");
                    __builder2.AddAttribute(935, "b-wb7wplsm7g");
                    __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(936);
                    __builder2.AddComponentParameter(937, "Name", "lightbulb");
                    __builder2.AddComponentParameter(938, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(18));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(939, "\r\n                                ");
                    __builder2.OpenElement(940, "p");
                    __builder2.AddAttribute(941, "b-wb7wplsm7g");
                    // Only a Confirm check gets the read-and-continue tip; any other step that
                    // reaches this branch gets the answer tip, whatever its Check value.
                    __builder2.AddContent(942, (string)(node.Check == JobCheckKind.Confirm ? ((IStringLocalizer)L)["Read the instruction and continue."] : ((IStringLocalizer)L)["Answer on the left; the job moves on by itself."]));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.AddMarkupContent(943, "\r\n\r\n                    ");
                // The footer holds Back, the optional Skip, a spacer, the repeated Measure button,
                // Series done, and either Next or Review and finish.
                __builder2.OpenElement(944, "footer");
                __builder2.AddAttribute(945, "class", "jr-nav");
                __builder2.AddAttribute(946, "b-wb7wplsm7g");
                __builder2.OpenElement(947, "button");
                __builder2.AddAttribute(948, "class", "jr-nav-button");
                // Back is disabled on the first step.
                __builder2.AddAttribute(949, "disabled", _current == 0);
                // GoBack does the move; the disabled state at index 0 keeps it from being offered
                // on the first step.
                __builder2.AddAttribute(950, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(GoBack)));
                __builder2.AddAttribute(951, "b-wb7wplsm7g");
                __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(952);
                __builder2.AddComponentParameter(953, "Name", "chevron-left");
                __builder2.AddComponentParameter(954, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(18));
                __builder2.CloseComponent();
                __builder2.AddContent(955, " ");
                __builder2.OpenElement(956, "span");
                __builder2.AddAttribute(957, "b-wb7wplsm7g");
                __builder2.AddContent(958, (string)((IStringLocalizer)L)["Back"]);
                __builder2.CloseElement();
                __builder2.CloseElement();
                // Skip is offered only for optional steps that are neither skipped nor complete.
                if (node.Optional && !result.Skipped && !complete)
                {
                    __builder2.OpenElement(959, "button");
                    __builder2.AddAttribute(960, "class", "jr-nav-button");
                    // SkipStep is the handler here; the banner's Undo calls Skip(false) instead.
                    __builder2.AddAttribute(961, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(SkipStep)));
                    __builder2.AddAttribute(962, "b-wb7wplsm7g");
                    __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(963);
                    __builder2.AddComponentParameter(964, "Name", "skip-forward");
                    __builder2.AddComponentParameter(965, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(16));
                    __builder2.CloseComponent();
                    __builder2.AddContent(966, " ");
                    __builder2.OpenElement(967, "span");
                    __builder2.AddAttribute(968, "b-wb7wplsm7g");
                    __builder2.AddContent(969, (string)((IStringLocalizer)L)["Skip"]);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                __builder2.OpenComponent<CorUI.Controls.Spacer>(970);
                __builder2.CloseComponent();
                // The footer repeats the Measure button under the same conditions as the capture
                // column, so it can be reached on small screens.
                if (IsMeasuring(node) && ElementsHub.IsAvailable && CandidateDevices(step).Count > 0)
                {
                    // The footer Measure button has no spinner and a fixed label; only its
                    // disabled state follows _triggering.
                    __builder2.OpenElement(971, "button");
                    __builder2.AddAttribute(972, "class", "primary jr-nav-measure");
                    __builder2.AddAttribute(973, "disabled", _triggering || IsFull(node) || !IsRunning);
                    __builder2.AddAttribute(974, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(TriggerMeasurement)));
                    __builder2.AddAttribute(975, "b-wb7wplsm7g");
                    __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(976);
                    __builder2.AddComponentParameter(977, "Name", "crosshair");
                    __builder2.AddComponentParameter(978, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(18));
                    __builder2.CloseComponent();
                    __builder2.AddContent(979, " ");
                    __builder2.AddContent(980, (string)((IStringLocalizer)L)["Measure"]);
                    __builder2.CloseElement();
                }
                // A series with a minimum of zero is never completed by its count, so it needs an
                // explicit "Series done" until a completion time is set.
                if (node.Kind == JobNodeKind.Series && node.MinCount == 0)
                {
                    // Once CompletedAt has a value the Series done button is gone, and nothing in
                    // the footer takes the completion back.
                    if (!result.CompletedAt.HasValue)
                    {
                        __builder2.OpenElement(981, "button");
                        __builder2.AddAttribute(982, "class", "jr-nav-button");
                        // CompleteStep is also the handler of the done button on a Decision step
                        // whose Check is None.
                        __builder2.AddAttribute(983, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(CompleteStep)));
                        __builder2.AddAttribute(984, "b-wb7wplsm7g");
                        __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(985);
                        __builder2.AddComponentParameter(986, "Name", "check");
                        __builder2.AddComponentParameter(987, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(16));
                        __builder2.CloseComponent();
                        __builder2.AddContent(988, " ");
                        __builder2.OpenElement(989, "span");
                        __builder2.AddAttribute(990, "b-wb7wplsm7g");
                        __builder2.AddContent(991, (string)((IStringLocalizer)L)["Series done"]);
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                    }
                }
                // On the last step, Next is replaced by the way into the summary.
                if (_current < _steps.Count - 1)
                {
                    // Next is offered on every step except the last; with a single step the
                    // last-step branch shows from the start, since 0 is not below 0.
                    __builder2.OpenElement(992, "button");
                    // Next is highlighted only once the current step is complete, but it works
                    // either way.
                    __builder2.AddAttribute(993, "class", "jr-nav-button " + (complete ? "primary" : ""));
                    // The lambda reads _current when clicked, not when rendered, so it moves one
                    // past the step shown at click time, for example from index 2 to MoveTo(3).
                    __builder2.AddAttribute(994, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(() => MoveTo(_current + 1))));
                    __builder2.AddAttribute(995, "b-wb7wplsm7g");
                    __builder2.OpenElement(996, "span");
                    __builder2.AddAttribute(997, "b-wb7wplsm7g");
                    __builder2.AddContent(998, (string)((IStringLocalizer)L)["Next"]);
                    __builder2.CloseElement();
                    __builder2.AddContent(999, " ");
                    __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(1000);
                    __builder2.AddComponentParameter(1001, "Name", "chevron-right");
                    __builder2.AddComponentParameter(1002, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(18));
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                }
                else
                {
                    __builder2.OpenElement(1003, "button");
                    __builder2.AddAttribute(1004, "class", "jr-nav-button primary");
                    // On the last step this button and the rail's finish button both call
                    // GoToSummary.
                    __builder2.AddAttribute(1005, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(GoToSummary)));
                    __builder2.AddAttribute(1006, "b-wb7wplsm7g");
                    __builder2.OpenElement(1007, "span");
                    __builder2.AddAttribute(1008, "b-wb7wplsm7g");
                    __builder2.AddContent(1009, (string)((IStringLocalizer)L)["Review and finish"]);
                    __builder2.CloseElement();
                    __builder2.AddContent(1010, " ");
                    __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(1011);
                    __builder2.AddComponentParameter(1012, "Name", "flag");
                    __builder2.AddComponentParameter(1013, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(16));
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            else if (_stage == Stage.Summary && _job is not null)
            {
                // The summary shows the hero with verdict and key figures, the open steps, a card
                // per part group, the step list, criteria, exports, header facts, the optional
                // report frame and the job actions.
                __builder2.OpenElement(1014, "div");
                __builder2.AddAttribute(1015, "class", "jr-summary");
                __builder2.AddAttribute(1016, "b-wb7wplsm7g");
                __builder2.OpenElement(1017, "div");
                // The hero colour follows the job's overall verdict.
                __builder2.AddAttribute(1018, "class", "jr-hero " + VerdictClass(_job.OverallVerdict));
                __builder2.AddAttribute(1019, "b-wb7wplsm7g");
                __builder2.OpenElement(1020, "div");
                __builder2.AddAttribute(1021, "class", "jr-hero-icon");
                __builder2.AddAttribute(1022, "b-wb7wplsm7g");
                __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(1023);
                // HeroIcon supplies the hero's icon name and is read on each render.
                __builder2.AddComponentParameter(1024, "Name", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(HeroIcon));
                __builder2.AddComponentParameter(1025, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(40));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1026, "\r\n                        ");
                __builder2.OpenElement(1027, "div");
                __builder2.AddAttribute(1028, "class", "jr-hero-text");
                __builder2.AddAttribute(1029, "b-wb7wplsm7g");
                __builder2.OpenElement(1030, "span");
                __builder2.AddAttribute(1031, "class", "jr-eyebrow");
                __builder2.AddAttribute(1032, "b-wb7wplsm7g");
                // StatusLabel gives the eyebrow text above the verdict headline.
                __builder2.AddContent(1033, StatusLabel);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1034, "\r\n                            ");
                __builder2.OpenElement(1035, "h1");
                __builder2.AddAttribute(1036, "b-wb7wplsm7g");
                // The headline is the label Text.VerdictLabel gives for the overall verdict.
                __builder2.AddContent(1037, Text.VerdictLabel(_job.OverallVerdict));
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1038, "\r\n                            ");
                __builder2.OpenElement(1039, "p");
                __builder2.AddAttribute(1040, "b-wb7wplsm7g");
                __builder2.AddContent(1041, HeroSubtitle);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1042, "\r\n                        ");
                __builder2.OpenElement(1043, "div");
                __builder2.AddAttribute(1044, "class", "jr-kpis");
                __builder2.AddAttribute(1045, "b-wb7wplsm7g");
                __builder2.OpenElement(1046, "span");
                __builder2.AddAttribute(1047, "b-wb7wplsm7g");
                __builder2.OpenElement(1048, "strong");
                __builder2.AddAttribute(1049, "b-wb7wplsm7g");
                // The first figure repeats the rail's done count over the step count, for example
                // 6/8.
                __builder2.AddContent(1050, DoneCount);
                __builder2.AddContent(1051, "/");
                __builder2.AddContent(1052, _steps.Count);
                __builder2.CloseElement();
                __builder2.OpenElement(1053, "small");
                __builder2.AddAttribute(1054, "b-wb7wplsm7g");
                __builder2.AddContent(1055, (string)((IStringLocalizer)L)["Steps done"]);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1056, "\r\n                            ");
                __builder2.OpenElement(1057, "span");
                __builder2.AddAttribute(1058, "b-wb7wplsm7g");
                __builder2.OpenElement(1059, "strong");
                __builder2.AddAttribute(1060, "b-wb7wplsm7g");
                // This is the total of readings over all steps, counting each step's measurement
                // ids.
                __builder2.AddContent(1061, _steps.Sum(s => ResultOf(s.Node).MeasurementIds.Count));
                __builder2.CloseElement();
                __builder2.OpenElement(1062, "small");
                __builder2.AddAttribute(1063, "b-wb7wplsm7g");
                __builder2.AddContent(1064, (string)((IStringLocalizer)L)["Readings"]);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1065, "\r\n                            ");
                __builder2.OpenElement(1066, "span");
                __builder2.AddAttribute(1067, "b-wb7wplsm7g");
                __builder2.OpenElement(1068, "strong");
                __builder2.AddAttribute(1069, "b-wb7wplsm7g");
                // The duration shows the same Elapsed value the rail head shows.
                __builder2.AddContent(1070, Elapsed);
                __builder2.CloseElement();
                __builder2.OpenElement(1071, "small");
                __builder2.AddAttribute(1072, "b-wb7wplsm7g");
                __builder2.AddContent(1073, (string)((IStringLocalizer)L)["Duration"]);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
                // Open steps are listed only while the job still runs. Image analysis steps are
                // left out of this list, even when unfinished.
                if (!IsAllComplete && IsRunning)
                {
                    // The open steps list appears only while the job is running and not every step
                    // is complete.
                    __builder2.OpenElement(1074, "div");
                    __builder2.AddAttribute(1075, "class", "jr-open-steps");
                    __builder2.AddAttribute(1076, "b-wb7wplsm7g");
                    __builder2.OpenElement(1077, "strong");
                    __builder2.AddAttribute(1078, "b-wb7wplsm7g");
                    __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(1079);
                    __builder2.AddComponentParameter(1080, "Name", "triangle-alert");
                    __builder2.AddComponentParameter(1081, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(16));
                    __builder2.CloseComponent();
                    __builder2.AddContent(1082, " ");
                    __builder2.AddContent(1083, (string)((IStringLocalizer)L)["Open steps"]);
                    __builder2.CloseElement();
                    foreach (var (item, i) in _steps.Select((x, i) => (x, i)).Where(x => x.x.Node.Kind != JobNodeKind.ImageAnalysis && !IsComplete(x.x.Node)))
                    {
                        // Each open step becomes a button labelled with its 1-based position in
                        // _steps and its name.
                        __builder2.OpenElement(1084, "button");
                        __builder2.AddAttribute(1085, "class", "jr-open-step");
                        // Jumping back only switches the index and the stage; nothing is saved or
                        // reloaded.
                        __builder2.AddAttribute(1086, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Action>(() => { _current = i; _stage = Stage.Run; })));
                        __builder2.AddAttribute(1087, "b-wb7wplsm7g");
                        // Select runs before Where, so i is the index in the full list; if the
                        // steps at indices 0 and 3 are open, the buttons read "1." and "4.".
                        __builder2.AddContent(1088, i + 1);
                        __builder2.AddContent(1089, ". ");
                        __builder2.AddContent(1090, item.Name);
                        __builder2.AddContent(1091, " ");
                        __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(1092);
                        __builder2.AddComponentParameter(1093, "Name", "chevron-right");
                        __builder2.AddComponentParameter(1094, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(14));
                        __builder2.CloseComponent();
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                }
                // SummaryGroups yields the group nodes that get a part card; each card shows the
                // part picture with markers for that part's Position steps.
                foreach (var group in SummaryGroups)
                {
                    __builder2.OpenElement(1095, "div");
                    __builder2.AddAttribute(1096, "class", "jr-card jr-summary-part");
                    __builder2.AddAttribute(1097, "b-wb7wplsm7g");
                    __builder2.OpenElement(1098, "div");
                    __builder2.AddAttribute(1099, "class", "jr-card-head");
                    __builder2.AddAttribute(1100, "b-wb7wplsm7g");
                    __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(1101);
                    __builder2.AddComponentParameter(1102, "Name", "shapes");
                    __builder2.AddComponentParameter(1103, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(16));
                    __builder2.CloseComponent();
                    __builder2.AddContent(1104, " ");
                    __builder2.OpenElement(1105, "strong");
                    __builder2.AddAttribute(1106, "b-wb7wplsm7g");
                    // Text.NodeName gives the group title, as in the rail headings.
                    __builder2.AddContent(1107, Text.NodeName(group));
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(1108, "\r\n                                ");
                    __builder2.OpenComponent<Zalralix.Components.Jobs.VerdictBadge>(1109);
                    __builder2.AddComponentParameter(1110, "Verdict", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Jalsavo.DataVault.Entities.Business.Jobs.JobVerdict?>(VerdictOf(group)));
                    // Group verdicts are marked provisional while any image analysis step in the
                    // job is unfinished, not only one in this group.
                    __builder2.AddComponentParameter(1111, "Provisional", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_steps.Any(s => s.Node.Kind == JobNodeKind.ImageAnalysis && !IsComplete(s.Node))));
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(1112, "\r\n                            ");
                    __builder2.OpenElement(1113, "div");
                    __builder2.AddAttribute(1114, "class", "jr-part-image");
                    __builder2.AddAttribute(1115, "b-wb7wplsm7g");
                    __builder2.OpenElement(1116, "img");
                    // The indexer throws if the part has no image, so every group in SummaryGroups
                    // must have an entry in _partImages.
                    __builder2.AddAttribute(1117, "src", _partImages[group.PartId]);
                    __builder2.AddAttribute(1118, "alt");
                    __builder2.AddAttribute(1119, "draggable", "false");
                    __builder2.AddAttribute(1120, "b-wb7wplsm7g");
                    __builder2.CloseElement();
                    // A step with no group gives a null PartId here, which matches only a group
                    // whose PartId is also null. Select before Where keeps i as the index in the
                    // full list.
                    foreach (var (item, i) in _steps.Select((x, i) => (x, i))
                                                    .Where(x => x.x.Node.Kind == JobNodeKind.Position && x.x.Group?.PartId == group.PartId))
                    {
                        __builder2.OpenElement(1121, "button");
                        // Summary markers leave out the "current" class, since there is no current
                        // step on this view.
                        __builder2.AddAttribute(1122, "class", "jr-marker " + StepStateClass(item.Node));
                        // Markers use the same Percent conversion as in the run view, so they sit
                        // in the same spots on both pictures.
                        __builder2.AddAttribute(1123, "style", "left: " + Percent(item.Point.X) + "; top: " + Percent(item.Point.Y));
                        __builder2.AddAttribute(1124, "title", item.Name);
                        // The click sets _current and _stage directly, without going through
                        // MoveTo.
                        __builder2.AddAttribute(1125, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Action>(() => { _current = i; _stage = Stage.Run; })));
                        __builder2.AddAttribute(1126, "b-wb7wplsm7g");
                        // Summary markers show the position within the group, the same number as
                        // the run view's markers.
                        __builder2.AddContent(1127, item.IndexInGroup + 1);
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                // The grid puts the step list on one side and criteria, exports and header facts
                // on the other.
                __builder2.OpenElement(1128, "div");
                __builder2.AddAttribute(1129, "class", "jr-summary-grid");
                __builder2.AddAttribute(1130, "b-wb7wplsm7g");
                __builder2.OpenElement(1131, "div");
                __builder2.AddAttribute(1132, "class", "jr-card");
                __builder2.AddAttribute(1133, "b-wb7wplsm7g");
                __builder2.OpenElement(1134, "div");
                __builder2.AddAttribute(1135, "class", "jr-card-head");
                __builder2.AddAttribute(1136, "b-wb7wplsm7g");
                __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(1137);
                __builder2.AddComponentParameter(1138, "Name", "list-checks");
                __builder2.AddComponentParameter(1139, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(16));
                __builder2.CloseComponent();
                __builder2.AddContent(1140, " ");
                __builder2.OpenElement(1141, "strong");
                __builder2.AddAttribute(1142, "b-wb7wplsm7g");
                __builder2.AddContent(1143, (string)((IStringLocalizer)L)["Steps"]);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1144, "\r\n                            ");
                __builder2.OpenElement(1145, "div");
                __builder2.AddAttribute(1146, "class", "jr-summary-steps");
                __builder2.AddAttribute(1147, "b-wb7wplsm7g");
                // The step list repeats every step in _steps, completed or not, in the same order
                // as the rail.
                foreach (var (item, i) in _steps.Select((x, i) => (x, i)))
                {
                    __builder2.OpenElement(1148, "button");
                    __builder2.AddAttribute(1149, "class", "jr-summary-step");
                    // Like the markers, a row sets _current and _stage itself to reopen that step
                    // in the run view.
                    __builder2.AddAttribute(1150, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Action>(() => { _current = i; _stage = Stage.Run; })));
                    __builder2.AddAttribute(1151, "b-wb7wplsm7g");
                    __builder2.OpenElement(1152, "span");
                    // Here the state class goes on the state span, whereas the rail puts it on the
                    // whole button.
                    __builder2.AddAttribute(1153, "class", "jr-rail-state " + StepStateClass(item.Node));
                    __builder2.AddAttribute(1154, "b-wb7wplsm7g");
                    // Finished steps show their state icon and others their number, as in the
                    // rail.
                    if (IsComplete(item.Node))
                    {
                        __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(1155);
                        __builder2.AddComponentParameter(1156, "Name", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(StateIcon(item.Node)));
                        __builder2.AddComponentParameter(1157, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(13));
                        __builder2.CloseComponent();
                    }
                    else
                    {
                        __builder2.AddContent(1158, i + 1);
                    }
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(1159, "\r\n                                        ");
                    __builder2.OpenElement(1160, "span");
                    __builder2.AddAttribute(1161, "class", "jr-summary-name");
                    __builder2.AddAttribute(1162, "b-wb7wplsm7g");
                    __builder2.AddContent(1163, item.Name);
                    __builder2.AddContent(1164, " ");
                    // Grouped steps get a middle dot and the group name after the step name;
                    // ungrouped steps get an empty string.
                    __builder2.AddContent(1165, item.Group is null ? "" : "· " + Text.NodeName(item.Group));
                    // The failed rule names are joined with middle dots under the step name.
                    if (FailedRules(item).Any())
                    {
                        __builder2.OpenElement(1166, "small");
                        __builder2.AddAttribute(1167, "class", "jr-fail-reason");
                        __builder2.AddAttribute(1168, "b-wb7wplsm7g");
                        __builder2.AddContent(1169, string.Join(" · ", FailedRules(item)));
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                    // The photo icon and count appear only when the step has at least one photo.
                    if (ResultOf(item.Node).PhotoFileIds.Count > 0)
                    {
                        __builder2.OpenElement(1170, "span");
                        __builder2.AddAttribute(1171, "class", "jr-muted jr-photo-count");
                        // The tooltip spells out the count through Plural, while the visible text
                        // is the bare number.
                        __builder2.AddAttribute(1172, "title", (string)((IStringLocalizer)L).Plural(ResultOf(item.Node).PhotoFileIds.Count, "{0} photo", "{0} photos"));
                        __builder2.AddAttribute(1173, "b-wb7wplsm7g");
                        __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(1174);
                        __builder2.AddComponentParameter(1175, "Name", "camera");
                        __builder2.AddComponentParameter(1176, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(13));
                        __builder2.CloseComponent();
                        __builder2.AddContent(1177, " ");
                        __builder2.AddContent(1178, ResultOf(item.Node).PhotoFileIds.Count);
                        __builder2.CloseElement();
                    }
                    // Whitespace-only notes count as none, so no note icon is drawn for them.
                    if (!string.IsNullOrWhiteSpace(ResultOf(item.Node).Notes))
                    {
                        __builder2.OpenElement(1179, "span");
                        __builder2.AddAttribute(1180, "class", "jr-muted jr-photo-count");
                        // The note icon's tooltip carries the full note text.
                        __builder2.AddAttribute(1181, "title", ResultOf(item.Node).Notes);
                        __builder2.AddAttribute(1182, "b-wb7wplsm7g");
                        __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(1183);
                        __builder2.AddComponentParameter(1184, "Name", "sticky-note");
                        __builder2.AddComponentParameter(1185, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(13));
                        __builder2.CloseComponent();
                        __builder2.CloseElement();
                    }
                    // StepProgressText is the same text the rail shows under the step name.
                    __builder2.OpenElement(1186, "span");
                    __builder2.AddAttribute(1187, "class", "jr-muted");
                    __builder2.AddAttribute(1188, "b-wb7wplsm7g");
                    __builder2.AddContent(1189, StepProgressText(item.Node));
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(1190, "\r\n                                        ");
                    // Unlike the rail's group badge and the rule badges, this one is not set to
                    // IconOnly.
                    __builder2.OpenComponent<Zalralix.Components.Jobs.VerdictBadge>(1191);
                    __builder2.AddComponentParameter(1192, "Verdict", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Jalsavo.DataVault.Entities.Business.Jobs.JobVerdict?>(VerdictOf(item.Node)));
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1193, "\r\n\r\n                        ");
                __builder2.OpenElement(1194, "div");
                __builder2.AddAttribute(1195, "class", "jr-summary-side");
                __builder2.AddAttribute(1196, "b-wb7wplsm7g");
                // The criteria card is drawn when there is at least one job or group rule.
                if (JobRules.Any() || GroupRules.Any())
                {
                    __builder2.OpenElement(1197, "div");
                    __builder2.AddAttribute(1198, "class", "jr-card");
                    __builder2.AddAttribute(1199, "b-wb7wplsm7g");
                    __builder2.OpenElement(1200, "div");
                    __builder2.AddAttribute(1201, "class", "jr-card-head");
                    __builder2.AddAttribute(1202, "b-wb7wplsm7g");
                    __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(1203);
                    __builder2.AddComponentParameter(1204, "Name", "badge-check");
                    __builder2.AddComponentParameter(1205, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(16));
                    __builder2.CloseComponent();
                    __builder2.AddContent(1206, " ");
                    __builder2.OpenElement(1207, "strong");
                    __builder2.AddAttribute(1208, "b-wb7wplsm7g");
                    __builder2.AddContent(1209, (string)((IStringLocalizer)L)["Criteria"]);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    // Job-level rules come first, then group rules, in one list.
                    foreach (var (rule, rule_result, bounds) in JobRules.Concat(GroupRules))
                    {
                        // Each criteria row is built like a step rule row, except that its badge
                        // gets no Title.
                        __builder2.OpenElement(1210, "div");
                        __builder2.AddAttribute(1211, "class", "jr-rule " + VerdictClass(rule_result?.Verdict));
                        __builder2.AddAttribute(1212, "b-wb7wplsm7g");
                        __builder2.OpenElement(1213, "span");
                        __builder2.AddAttribute(1214, "class", "jr-rule-name");
                        __builder2.AddAttribute(1215, "b-wb7wplsm7g");
                        __builder2.AddContent(1216, RuleName(rule));
                        if (bounds is not null)
                        {
                            __builder2.OpenElement(1217, "small");
                            __builder2.AddAttribute(1218, "b-wb7wplsm7g");
                            __builder2.AddContent(1219, bounds);
                            __builder2.CloseElement();
                        }
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(1220, "\r\n                                            ");
                        __builder2.OpenElement(1221, "span");
                        __builder2.AddAttribute(1222, "class", "jr-rule-value");
                        __builder2.AddAttribute(1223, "b-wb7wplsm7g");
                        // RuleValue gets a null result for rules not judged yet, as in the step
                        // view.
                        __builder2.AddContent(1224, RuleValue(rule, rule_result));
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(1225, "\r\n                                            ");
                        __builder2.OpenComponent<Zalralix.Components.Jobs.VerdictBadge>(1226);
                        __builder2.AddComponentParameter(1227, "Verdict", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Jalsavo.DataVault.Entities.Business.Jobs.JobVerdict?>(rule_result?.Verdict));
                        __builder2.AddComponentParameter(1228, "IconOnly", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                        __builder2.AddComponentParameter(1229, "ShowPending", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                        __builder2.CloseComponent();
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                }
                // The export card lists the entries of _formats, each with an icon, a title and an
                // optional source line, followed by the report toggle.
                __builder2.OpenElement(1230, "div");
                __builder2.AddAttribute(1231, "class", "jr-card");
                __builder2.AddAttribute(1232, "b-wb7wplsm7g");
                __builder2.OpenElement(1233, "div");
                __builder2.AddAttribute(1234, "class", "jr-card-head");
                __builder2.AddAttribute(1235, "b-wb7wplsm7g");
                __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(1236);
                __builder2.AddComponentParameter(1237, "Name", "share-2");
                __builder2.AddComponentParameter(1238, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(16));
                __builder2.CloseComponent();
                __builder2.AddContent(1239, " ");
                __builder2.OpenElement(1240, "strong");
                __builder2.AddAttribute(1241, "b-wb7wplsm7g");
                __builder2.AddContent(1242, (string)((IStringLocalizer)L)["Report and export"]);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1243, "\r\n                                ");
                __builder2.OpenElement(1244, "div");
                __builder2.AddAttribute(1245, "class", "jr-exports");
                __builder2.AddAttribute(1246, "b-wb7wplsm7g");
                foreach (var format in _formats)
                {
                    __builder2.OpenElement(1247, "button");
                    __builder2.AddAttribute(1248, "class", "jr-export");
                    // Every export is disabled while another action is busy.
                    __builder2.AddAttribute(1249, "disabled", _busy);
                    // format is a fresh foreach variable, so each button exports in its own
                    // format.
                    __builder2.AddAttribute(1250, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(() => ExportAs(format))));
                    __builder2.AddAttribute(1251, "b-wb7wplsm7g");
                    __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(1252);
                    __builder2.AddComponentParameter(1253, "Name", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(format.Icon));
                    __builder2.AddComponentParameter(1254, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(18));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(1255, "\r\n                                            ");
                    __builder2.OpenElement(1256, "span");
                    __builder2.AddAttribute(1257, "b-wb7wplsm7g");
                    __builder2.OpenElement(1258, "strong");
                    __builder2.AddAttribute(1259, "b-wb7wplsm7g");
                    __builder2.AddContent(1260, format.Title);
                    __builder2.CloseElement();
                    // The source line is left out when format.Source is null.
                    if (format.Source is not null)
                    {
                        __builder2.OpenElement(1261, "small");
                        __builder2.AddAttribute(1262, "b-wb7wplsm7g");
                        __builder2.AddContent(1263, format.Source);
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1264, "\r\n                                ");
                __builder2.OpenElement(1265, "button");
                __builder2.AddAttribute(1266, "class", "jr-link");
                // ToggleReport shows or hides the preview; while _reportHtml is null the link
                // offers to preview.
                __builder2.AddAttribute(1267, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(ToggleReport)));
                __builder2.AddAttribute(1268, "b-wb7wplsm7g");
                // _reportHtml being non-null is what marks the preview as shown.
                __builder2.AddContent(1269, (string)(_reportHtml is null ? ((IStringLocalizer)L)["Preview report"] : ((IStringLocalizer)L)["Hide report"]));
                __builder2.CloseElement();
                __builder2.CloseElement();
                // The header card appears only when the job has stored header values.
                if (_job.HeaderValues.Count > 0)
                {
                    __builder2.OpenElement(1270, "div");
                    __builder2.AddAttribute(1271, "class", "jr-card");
                    __builder2.AddAttribute(1272, "b-wb7wplsm7g");
                    __builder2.OpenElement(1273, "div");
                    __builder2.AddAttribute(1274, "class", "jr-card-head");
                    __builder2.AddAttribute(1275, "b-wb7wplsm7g");
                    __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(1276);
                    __builder2.AddComponentParameter(1277, "Name", "text-cursor-input");
                    __builder2.AddComponentParameter(1278, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(16));
                    __builder2.CloseComponent();
                    __builder2.AddContent(1279, " ");
                    __builder2.OpenElement(1280, "strong");
                    __builder2.AddAttribute(1281, "b-wb7wplsm7g");
                    __builder2.AddContent(1282, (string)((IStringLocalizer)L)["Header"]);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    // Header labels come from the template snapshot taken at job start, not from
                    // the current template. Fields with empty values are left out.
                    foreach (var field in (_job.TemplateSnapshot?.HeaderFields ?? new List<JobFieldDefinition>())
                                 .Where(f => _job.HeaderValues.GetValueOrDefault(f.FieldId) is { Length: > 0 }))
                    {
                        __builder2.OpenElement(1283, "div");
                        __builder2.AddAttribute(1284, "class", "jr-fact");
                        __builder2.AddAttribute(1285, "b-wb7wplsm7g");
                        __builder2.OpenElement(1286, "span");
                        __builder2.AddAttribute(1287, "b-wb7wplsm7g");
                        __builder2.AddContent(1288, field.Label);
                        __builder2.CloseElement();
                        __builder2.OpenElement(1289, "strong");
                        __builder2.AddAttribute(1290, "b-wb7wplsm7g");
                        // GetValueOrDefault would give null for a field with no stored value, but
                        // the filter above has already dropped those.
                        __builder2.AddContent(1291, _job.HeaderValues.GetValueOrDefault(field.FieldId));
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.CloseElement();
                if (_reportHtml is not null)
                {
                    // The frame shows the report HTML held in _reportHtml.
                    __builder2.OpenElement(1292, "iframe");
                    __builder2.AddAttribute(1293, "class", "jr-report");
                    // The report is loaded into the frame with srcdoc, so it is rendered as its
                    // own document apart from this page's styles.
                    __builder2.AddAttribute(1294, "srcdoc", _reportHtml);
                    __builder2.AddAttribute(1295, "title", (string)((IStringLocalizer)L)["Report"]);
                    __builder2.AddAttribute(1296, "b-wb7wplsm7g");
                    __builder2.CloseElement();
                }
                // The action row depends on IsRunning: Back and Finish while running; Reopen, Same
                // job again and Close otherwise.
                __builder2.OpenElement(1297, "div");
                __builder2.AddAttribute(1298, "class", "jr-summary-actions");
                __builder2.AddAttribute(1299, "b-wb7wplsm7g");
                // A running job can be finished or resumed. A finished one can be reopened, run
                // again or closed.
                if (IsRunning)
                {
                    __builder2.OpenElement(1300, "button");
                    __builder2.AddAttribute(1301, "class", "jr-nav-button");
                    // BackToSteps is a plain Action, so it runs synchronously on click.
                    __builder2.AddAttribute(1302, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Action(BackToSteps)));
                    __builder2.AddAttribute(1303, "b-wb7wplsm7g");
                    __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(1304);
                    __builder2.AddComponentParameter(1305, "Name", "chevron-left");
                    __builder2.AddComponentParameter(1306, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(16));
                    __builder2.CloseComponent();
                    __builder2.AddContent(1307, " ");
                    __builder2.AddContent(1308, (string)((IStringLocalizer)L)["Back to the steps"]);
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(1309, "\r\n                            ");
                    __builder2.OpenComponent<CorUI.Controls.Spacer>(1310);
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(1311, "\r\n                            ");
                    __builder2.OpenElement(1312, "button");
                    __builder2.AddAttribute(1313, "class", "primary jr-big");
                    // Finish is disabled while _busy is set.
                    __builder2.AddAttribute(1314, "disabled", _busy);
                    __builder2.AddAttribute(1315, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(FinishJob)));
                    __builder2.AddAttribute(1316, "b-wb7wplsm7g");
                    __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(1317);
                    __builder2.AddComponentParameter(1318, "Name", "flag");
                    __builder2.AddComponentParameter(1319, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(18));
                    __builder2.CloseComponent();
                    __builder2.AddContent(1320, " ");
                    __builder2.AddContent(1321, (string)((IStringLocalizer)L)["Finish job"]);
                    __builder2.CloseElement();
                }
                else
                {
                    __builder2.OpenElement(1322, "button");
                    __builder2.AddAttribute(1323, "class", "jr-nav-button");
                    // ReopenJob is offered only when the job is not running.
                    __builder2.AddAttribute(1324, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(ReopenJob)));
                    __builder2.AddAttribute(1325, "b-wb7wplsm7g");
                    __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(1326);
                    __builder2.AddComponentParameter(1327, "Name", "rotate-ccw");
                    __builder2.AddComponentParameter(1328, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(16));
                    __builder2.CloseComponent();
                    __builder2.AddContent(1329, " ");
                    __builder2.AddContent(1330, (string)((IStringLocalizer)L)["Reopen job"]);
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(1331, "\r\n                            ");
                    __builder2.OpenComponent<CorUI.Controls.Spacer>(1332);
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(1333, "\r\n                            ");
                    __builder2.OpenElement(1334, "button");
                    __builder2.AddAttribute(1335, "class", "jr-nav-button");
                    __builder2.AddAttribute(1336, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(StartAgain)));
                    __builder2.AddAttribute(1337, "b-wb7wplsm7g");
                    __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(1338);
                    __builder2.AddComponentParameter(1339, "Name", "copy-plus");
                    __builder2.AddComponentParameter(1340, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(16));
                    __builder2.CloseComponent();
                    __builder2.AddContent(1341, " ");
                    __builder2.AddContent(1342, (string)((IStringLocalizer)L)["Same job again"]);
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(1343, "\r\n                            ");
                    __builder2.OpenElement(1344, "button");
                    __builder2.AddAttribute(1345, "class", "primary jr-big");
                    // Close is a Func<Task>, awaited by the event dispatch.
                    __builder2.AddAttribute(1346, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(Close)));
                    __builder2.AddAttribute(1347, "b-wb7wplsm7g");
                    __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(1348);
                    __builder2.AddComponentParameter(1349, "Name", "check");
                    __builder2.AddComponentParameter(1350, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(18));
                    __builder2.CloseComponent();
                    __builder2.AddContent(1351, " ");
                    __builder2.AddContent(1352, (string)((IStringLocalizer)L)["Close"]);
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
        }
        // The toast strip sits outside the view branches, so toasts show during loading, setup,
        // running and summary alike.
        __builder2.OpenElement(1353, "div");
        __builder2.AddAttribute(1354, "class", "jr-toasts");
        // aria-live polite asks screen readers to announce new toast text without interrupting
        // what they are reading.
        __builder2.AddAttribute(1355, "aria-live", "polite");
        __builder2.AddAttribute(1356, "b-wb7wplsm7g");
        // Toasts are drawn in _toasts order; removal happens later in a click handler, not while
        // this loop runs.
        foreach (var toast in _toasts)
        {
            __builder2.OpenElement(1357, "div");
            // The toast kind doubles as a CSS class. The icon below knows only "error" and
            // "success"; any other kind shows the info icon.
            __builder2.AddAttribute(1358, "class", "jr-toast " + toast.Kind);
            // Clicking anywhere on a toast dismisses it.
            __builder2.AddAttribute(1359, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Action>(() => _toasts.Remove(toast))));
            __builder2.AddAttribute(1360, "b-wb7wplsm7g");
            __builder2.OpenComponent<global::InfiniLore.Lucide.LucideIcon>(1361);
            // Kind is compared as exact strings, so a value such as "Error" with different casing
            // gets the info icon.
            __builder2.AddComponentParameter(1362, "Name", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(toast.Kind == "error" ? "circle-alert" : toast.Kind == "success" ? "circle-check" : "info"));
            __builder2.AddComponentParameter(1363, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(16));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(1364, "\r\n                        ");
            __builder2.OpenElement(1365, "span");
            __builder2.AddAttribute(1366, "b-wb7wplsm7g");
            // The toast text is written as text, not markup.
            __builder2.AddContent(1367, toast.Text);
            __builder2.CloseElement();
            // The action button is drawn only when ActionLabel is set; a toast without one offers
            // just the click on its body to dismiss it.
            if (toast.ActionLabel is not null)
            {
                __builder2.OpenElement(1368, "button");
                __builder2.AddAttribute(1369, "class", "jr-toast-action");
                // Stopping propagation keeps the click from also reaching the toast's own dismiss
                // handler.
                global::Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder2, 1370, "onclick", true);
                // The action is read before Dismiss runs, so removing the toast cannot lose it. A
                // toast with no action completes at once.
                __builder2.AddAttribute(1371, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<System.Threading.Tasks.Task>(() => RunToastAction(toast))));
                __builder2.AddAttribute(1372, "b-wb7wplsm7g");
                // The button text is ActionLabel as given, not passed through the localizer.
                __builder2.AddContent(1373, toast.ActionLabel);
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
        }
        __builder2.CloseElement();
        // This closes the outer container, after the toast strip.
        __builder2.CloseElement();
    }
}
