/*
 * Shows a modal list of importer options for one file and reports the user's pick through the
 * Completion task. The result is the zero-based position of the chosen entry in Context.Options,
 * or null when the user cancels or the dialog is disposed. Choose and Cancel each settle the task
 * before closing, and Dispose settles it with null as a fallback. Because all three use
 * TrySetResult, whichever runs first decides the result and later calls change nothing, so a
 * caller awaiting Completion.Task gets an answer however the dialog goes away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using InfiniLore.Lucide;
using CorUI;
using CorUI.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Services;

namespace Zalralix.Components.Import;

public class ImporterChoiceDialog : CorDialog, IDisposable
{
    private const string ScopeAttribute = "b-2bnmpbgwma";

    [Inject]
    private IStringLocalizer<Global> L { get; set; }

    [Parameter]
    public ImporterChoiceContext Context { get; set; }

    [Parameter]
    public TaskCompletionSource<int?> Completion { get; set; }

    public override string Title { get; set; } = "Choose an importer";
    public override int Width { get; set; } = 480;
    public override int Height { get; set; } = 420;

    /// <summary>
    /// Unknown hint values give empty text, but the span's CSS class still carries "hint-" plus the
    /// raw hint string.
    /// </summary>
    private string HintText(string hint) => hint switch
    {
        "certain" => L["recognises the file"],
        "possible" => L["may read it"],
        "none" => L["does not recognise it"],
        _ => "",
    };

    /// <summary>
    /// The index is set before Close, so any later TrySetResult(null), such as the one in Dispose,
    /// is ignored.
    /// </summary>
    private async Task Choose(int index)
    {
        Completion?.TrySetResult(index);
        await Close();
    }

    private async Task Cancel()
    {
        Completion?.TrySetResult(null);
        await Close();
    }

    /// <summary>
    /// Covers any way of closing that does not go through Choose or Cancel. If one of those already
    /// ran, this call has no effect.
    /// </summary>
    public void Dispose() => Completion?.TrySetResult(null);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Page>(0);
        builder.AddComponentParameter(1, "Title", (string)L["Choose an importer"]);
        builder.AddComponentParameter(2, "ShowDialogCloseButton", true);
        builder.AddComponentParameter(3, "DialogCloseLabel", (string)L["Close"]);
        builder.AddAttribute(4, "Content", (RenderFragment)(content =>
        {
            content.OpenElement(5, "div");
            content.AddAttribute(6, "class", "content");
            content.AddAttribute(7, ScopeAttribute);

            content.OpenElement(8, "p");
            content.AddAttribute(9, "class", "headline");
            content.AddAttribute(10, ScopeAttribute);
            // The file name fills the {0} placeholder of the localized text. A null Context shows
            // an empty name.
            content.AddContent(11, (string)L["Which importer should read \"{0}\"?", Context?.FileName ?? ""]);
            content.CloseElement();
            content.AddMarkupContent(12, "\r\n            ");

            content.OpenElement(13, "div");
            content.AddAttribute(14, "class", "options");
            content.AddAttribute(15, ScopeAttribute);

            // A null Context or null Options renders no option buttons, which leaves only Cancel.
            var options = Context?.Options ?? (IEnumerable<ImporterOption>)Array.Empty<ImporterOption>();
            // Pairing each option with its index gives every button its own captured index, so a
            // click reports that button's position. For example, the third option calls Choose(2).
            foreach (var (option, index) in options.Select((option, index) => (option, index)))
            {
                content.OpenElement(16, "button");
                content.AddAttribute(17, "class", "option");
                content.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Choose(index)));
                content.AddAttribute(19, ScopeAttribute);

                content.OpenComponent<LucideIcon>(20);
                content.AddComponentParameter(21, "Size", 16);
                content.AddComponentParameter(22, "Name", "plug");
                content.CloseComponent();
                content.AddMarkupContent(23, "\r\n                        ");

                content.OpenElement(24, "span");
                content.AddAttribute(25, "class", "label");
                content.AddAttribute(26, ScopeAttribute);
                content.AddContent(27, option.Label);
                content.CloseElement();
                content.AddMarkupContent(28, "\r\n                        ");

                content.OpenElement(29, "span");
                content.AddAttribute(30, "class", "hint hint-" + option.Hint);
                content.AddAttribute(31, ScopeAttribute);
                content.AddContent(32, HintText(option.Hint));
                content.CloseElement();

                content.CloseElement();
            }

            content.CloseElement();
            content.AddMarkupContent(33, "\r\n            ");

            content.OpenElement(34, "div");
            content.AddAttribute(35, "class", "actions");
            content.AddAttribute(36, ScopeAttribute);
            content.OpenElement(37, "button");
            // Cancel resolves with null rather than an index, so callers can tell a dismissal
            // apart from picking option 0.
            content.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            content.AddAttribute(39, ScopeAttribute);
            content.AddContent(40, (string)L["Cancel"]);
            content.CloseElement();
            content.CloseElement();

            content.CloseElement();
        }));
        builder.CloseComponent();
    }
}
