/*
 * Renders a small badge with a Lucide icon and a localized label for a job verdict. Pass, Warning
 * and Fail each get their own CSS class, icon and text, and any other value, including null, gets
 * the pending look with "Not judged". Provisional swaps the label for "so far" wording, Large
 * enlarges the icon, and IconOnly drops the label text.
 */
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Jalsavo.DataVault.Entities.Business.Jobs;

namespace Zalralix.Components.Jobs;

public class VerdictBadge : ComponentBase
{
    private const string ScopeAttribute = "b-m89v71pj0t";

    [Inject]
    private IStringLocalizer<Global> L { get; set; }

    [Parameter]
    public JobVerdict? Verdict { get; set; }

    [Parameter]
    public bool ShowPending { get; set; }

    [Parameter]
    public bool Large { get; set; }

    [Parameter]
    public bool Provisional { get; set; }

    [Parameter]
    public bool IconOnly { get; set; }

    [Parameter]
    public string Title { get; set; }

    private string CssClass => Verdict switch
    {
        JobVerdict.Pass => "pass",
        JobVerdict.Warning => "warn",
        JobVerdict.Fail => "fail",
        _ => "pending",
    };

    private string Icon => Verdict switch
    {
        JobVerdict.Pass => "circle-check",
        JobVerdict.Warning => "triangle-alert",
        JobVerdict.Fail => "circle-x",
        _ => "circle-dashed",
    };

    /// <summary>
    /// Provisional wording takes precedence. A missing verdict reads "Not judged" in both wordings.
    /// </summary>
    private string Label => Provisional ? ProvisionalLabel : Verdict switch
    {
        JobVerdict.Pass => L["Pass"],
        JobVerdict.Warning => L["Warning"],
        JobVerdict.Fail => L["Fail"],
        _ => L["Not judged"],
    };

    private string ProvisionalLabel => Verdict switch
    {
        JobVerdict.Pass => L["Passing so far"],
        JobVerdict.Warning => L["Warning so far"],
        JobVerdict.Fail => L["Failing so far"],
        _ => L["Not judged"],
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A null verdict renders nothing unless ShowPending asks for the pending badge.
        if (!Verdict.HasValue && !ShowPending)
        {
            return;
        }

        builder.OpenElement(0, "span");
        // Unset flags leave extra spaces in the class list, which do not add any class.
        builder.AddAttribute(1, "class", "verdict-badge " + CssClass + " " + (Large ? "large" : "") + " " + (Provisional ? "provisional" : ""));
        builder.AddAttribute(2, "title", Title);
        builder.AddAttribute(3, ScopeAttribute);

        builder.OpenComponent<LucideIcon>(4);
        builder.AddComponentParameter(5, "Name", Icon);
        builder.AddComponentParameter(6, "Size", Large ? 18 : 13);
        builder.CloseComponent();

        // When the label is hidden, Title is the only text the badge carries, through its title
        // attribute.
        if (!IconOnly)
        {
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, ScopeAttribute);
            builder.AddContent(9, Label);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
