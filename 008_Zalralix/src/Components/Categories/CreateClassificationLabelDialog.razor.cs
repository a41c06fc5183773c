/*
 * Shows a small dialog that collects a name and a numeric-or-not flag, creates a
 * classification-label category through the category service, and reports the outcome through a
 * TaskCompletionSource supplied by the caller. The caller awaits Completion, which resolves with
 * the new category after Create, or with null after Cancel or disposal. The text input and the
 * checkbox write straight into two private fields, which the render tree, the Enter-key handler
 * and Create all read.
 */
namespace Zalralix.Components.Categories;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Pages;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.Categories;

public class CreateClassificationLabelDialog : CorUI.CorDialog, IDisposable
{
    [Inject]
    ICategoryService                CategoryService { get; set; }
    [Inject]
    IStringLocalizer<Global>        L { get; set; }

    /// <summary>
    /// Completed at most once, and the caller should await its Task to learn the result. A null
    /// source is tolerated, since every completion call uses the null-conditional operator.
    /// </summary>
    [Parameter]
    public TaskCompletionSource<CategoryDefinition> Completion { get; set; }

    public override string Title { get; set; } = "";
    public override int Width { get; set; } = 440;
    public override int Height { get; set; } = 340;

    private string _name = "";
    private bool _isNumeric;

    /// <summary>
    /// The title needs the injected localizer, which a field initializer cannot use, so the empty
    /// default is replaced here.
    /// </summary>
    protected override void OnInitialized()
    {
        Title = L["Add classification label"];
    }

    /// <summary>
    /// Enter triggers creation only under the same condition that enables the Create button, so a
    /// blank or whitespace-only name never reaches the service this way.
    /// </summary>
    async Task OnKeyDown( KeyboardEventArgs args )
    {
        if ( args.Key == "Enter" && !string.IsNullOrWhiteSpace( _name ) )
        {
            await Create();
        }
    }

    async Task Create()
    {
        // The name is passed as typed, without trimming, and the icon, palette entry and kind are
        // fixed for this dialog, so only the numeric flag varies. If the service throws, the
        // completion is not set and Close is not reached.
        var category = await CategoryService.CreateCategory( _name, "tag",
            CategoryManager.Palette[6], CategoryKind.ClassificationLabel, _isNumeric );
        // TrySetResult is used rather than SetResult because Dispose also completes the source.
        // The first call wins and later ones are ignored, so after Create the caller still
        // receives the category.
        Completion?.TrySetResult( category );
        await Close();
    }

    async Task Cancel()
    {
        Completion?.TrySetResult( null );
        await Close();
    }

    /// <summary>
    /// Resolves the caller with null when the dialog goes away without Create or Cancel having
    /// completed it, so an awaiting caller is not left waiting.
    /// </summary>
    public void Dispose()
    {
        Completion?.TrySetResult( null );
    }

    protected override void BuildRenderTree( RenderTreeBuilder __builder )
    {
        __builder.OpenComponent<CorUI.Controls.Page>(0);
        __builder.AddComponentParameter(1, "Title", Title);
        __builder.AddComponentParameter(2, "ShowDialogCloseButton", true);
        __builder.AddComponentParameter(3, "DialogCloseLabel", (string)L["Close"]);
        __builder.AddAttribute(4, "Content", (RenderFragment)(__builder2 => {
        __builder2.OpenElement(5, "div");
        __builder2.AddAttribute(6, "class", "create-label-dialog");

        __builder2.OpenElement(7, "p");
        __builder2.AddAttribute(8, "class", "hint");
        __builder2.AddContent(9, (string)L["Classification labels provide the classes for training AI models. Measurements are labeled per category with exactly one instance."]);
        __builder2.CloseElement();

        __builder2.OpenElement(10, "label");
        __builder2.AddAttribute(11, "class", "field");
        __builder2.OpenElement(12, "span");
        __builder2.AddContent(13, (string)L["Category name"]);
        __builder2.CloseElement();
        __builder2.OpenElement(14, "input");
        __builder2.AddAttribute(15, "type", "text");
        __builder2.AddAttribute(16, "value", _name);
        __builder2.AddAttribute(17, "placeholder", (string)L["e.g. Orange Peel Grade"]);
        // Updating on every keystroke keeps _name current for the Enter check and for the Create
        // button's disabled state.
        __builder2.AddAttribute(18, "oninput", EventCallback.Factory.Create< ChangeEventArgs >(this, e => { _name = e.Value?.ToString() ?? string.Empty; }));
        __builder2.AddAttribute(19, "onkeydown", EventCallback.Factory.Create< KeyboardEventArgs >(this, OnKeyDown));
        __builder2.CloseElement();
        __builder2.CloseElement();

        __builder2.OpenElement(20, "label");
        __builder2.AddAttribute(21, "class", "checkbox-row");
        __builder2.OpenElement(22, "input");
        __builder2.AddAttribute(23, "type", "checkbox");
        __builder2.AddAttribute(24, "checked", BindConverter.FormatValue(_isNumeric));
        __builder2.AddAttribute(25, "onchange", EventCallback.Factory.CreateBinder(this, __value => { _isNumeric = __value; }, _isNumeric));
        __builder2.SetUpdatesAttributeName("checked");
        __builder2.CloseElement();
        __builder2.OpenElement(26, "span");
        __builder2.AddContent(27, (string)L["Numeric labels"]);
        __builder2.CloseElement();
        __builder2.CloseElement();

        __builder2.OpenElement(28, "p");
        __builder2.AddAttribute(29, "class", "hint small");
        __builder2.AddContent(30, (string)L["Instance names must be numbers like \"1.5\" (decimal point, not comma). Predictions can then derive weighted scores."]);
        __builder2.CloseElement();

        __builder2.OpenElement(31, "div");
        __builder2.AddAttribute(32, "class", "actions");
        __builder2.OpenComponent<CorUI.Controls.Spacer>(33);
        __builder2.CloseComponent();
        __builder2.OpenElement(34, "button");
        __builder2.AddAttribute(35, "onclick", EventCallback.Factory.Create< MouseEventArgs >(this, Cancel));
        __builder2.AddContent(36, (string)L["Cancel"]);
        __builder2.CloseElement();
        __builder2.OpenElement(37, "button");
        __builder2.AddAttribute(38, "class", "primary");
        __builder2.AddAttribute(39, "disabled", string.IsNullOrWhiteSpace( _name ));
        __builder2.AddAttribute(40, "onclick", EventCallback.Factory.Create< MouseEventArgs >(this, Create));
        __builder2.AddContent(41, (string)L["Create"]);
        __builder2.CloseElement();
        __builder2.CloseElement();

        __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    }
}
