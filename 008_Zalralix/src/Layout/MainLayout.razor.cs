/*
 * Renders the routed page body as the layout's only content, with no surrounding markup, and
 * starts the theme service when the layout first initializes.
 */
using CorUI;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Zalralix.Services;

namespace Zalralix.Layout;

public class MainLayout : LayoutComponentBase
{
    [Inject] private IThemeService Theme { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddContent(0, Body);
    }

    /// <summary>
    /// The framework awaits this task and renders the layout again once it completes.
    /// </summary>
    protected override Task OnInitializedAsync() => Theme.Initialize();
}
