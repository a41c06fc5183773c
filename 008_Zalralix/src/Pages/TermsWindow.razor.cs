/*
 * Presents the terms of use either for acceptance or, when ReadOnly is set, for review. In accept
 * mode the user must tick a checkbox bound to _accepted before Continue is enabled. Accept then
 * records acceptance through ITermsAcceptance and hands control to the session coordinator to
 * continue into the application. In review mode the footer holds only a Close button. The header
 * title and the explanatory line change with the mode, and the splash screen is closed once, after
 * the first render.
 */
using CorUI;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Components.Legal;
using Zalralix.Services;
using Zalralix.Services.Legal;
namespace Zalralix.Pages;

public class TermsWindow : ZalralixWindow
{
    public override int Width { get; set; } = 820;
    public override int Height { get; set; } = 680;

    [Inject] private ITermsAcceptance Terms { get; set; } = null!;
    [Inject] private ISessionCoordinator Session { get; set; } = null!;
    [Inject] private SplashService Splash { get; set; } = null!;
    [Inject] private IStringLocalizer<Global> L { get; set; } = null!;

    // Review mode: opened from Help, presented read-only with just a close button.
    [Parameter] public bool ReadOnly { get; set; }

    /// <summary>
    /// Mirrors the acceptance checkbox and gates both the Continue button and Accept.
    /// </summary>
    private bool _accepted;
    /// <summary>
    /// Set when Accept begins and never cleared here, so further clicks are ignored once continuing
    /// has started.
    /// </summary>
    private bool _continuing;

    protected override void OnAfterRender(bool firstRender)
    {
        // Closing only on the first render keeps later re-renders from calling the splash service
        // again.
        if (firstRender) Splash.Close();
    }

    private async Task Accept()
    {
        // Returns early when the box is unchecked, or when a continuation is already under way
        // because of a second click during the await.
        if (!_accepted || _continuing) return;
        _continuing = true;
        Terms.Accept();
        await Session.ContinueToApplication();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "terms-window");

        RenderHeader(builder);

        builder.OpenComponent<TermsPanel>(20);
        builder.CloseComponent();

        builder.OpenElement(30, "footer");
        builder.AddAttribute(31, "class", "terms-footer");
        if (ReadOnly)
            RenderCloseFooter(builder);
        else
            RenderAcceptFooter(builder);
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(2, "header");
        builder.AddAttribute(3, "class", "terms-header");
        builder.AddMarkupContent(4, "<img src=\"icon.png\" width=\"36\" height=\"36\" alt=\"\" draggable=\"false\">");

        builder.OpenElement(5, "div");
        builder.OpenElement(6, "h1");
        var title = ReadOnly ? L["Terms of use"] : L["Updated terms of use"];
        builder.AddContent(7, title.Value);
        builder.CloseElement();

        if (!ReadOnly)
        {
            builder.OpenElement(8, "p");
            builder.AddContent(9, L["The licence agreement or the data notice has changed. Please read and accept it to continue."].Value);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderCloseFooter(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(40, "<span class=\"spacer\"></span>");
        builder.OpenElement(41, "button");
        builder.AddAttribute(42, "type", "button");
        builder.AddAttribute(43, "class", "primary");
        builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseWindow));
        builder.AddContent(45, L["Close"].Value);
        builder.CloseElement();
    }

    private void RenderAcceptFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(50, "label");
        builder.AddAttribute(51, "class", "terms-accept");

        builder.OpenElement(52, "input");
        builder.AddAttribute(53, "type", "checkbox");
        // Together with the binder on onchange and SetUpdatesAttributeName, this is the
        // hand-written form of @bind on a checkbox: the browser's checked state flows into
        // _accepted, and the attribute is re-rendered from it.
        builder.AddAttribute(54, "checked", BindConverter.FormatValue(_accepted));
        builder.AddAttribute(55, "onchange", EventCallback.Factory.CreateBinder(this, value => _accepted = value, _accepted));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();

        builder.OpenElement(56, "span");
        builder.AddContent(57, L["I accept the licence agreement and have read the data notice."].Value);
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(58, "<span class=\"spacer\"></span>");

        builder.OpenElement(59, "button");
        builder.AddAttribute(60, "type", "button");
        builder.AddAttribute(61, "class", "primary");
        // Disabled until the box is ticked and again once continuing starts, matching the guard in
        // Accept.
        builder.AddAttribute(62, "disabled", !_accepted || _continuing);
        builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Accept));
        builder.AddContent(64, L["Continue"].Value);
        builder.CloseElement();
    }
}
