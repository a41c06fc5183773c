/*
 * Renders the given issues as an unordered list, one item per issue holding an icon and the issue
 * text. When the sequence is empty it renders nothing.
 */
using System.Linq;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Zalralix.Components.Jobs;

/// <summary>A compact, icon-led list of situation text; an issue is drawn as an error
/// when it is blocking, and as a warning otherwise.</summary>
public class IssueList : ComponentBase
{
    /// <summary>
    /// Attribute added without a value to every element this component opens, so styles scoped to
    /// that attribute reach them.
    /// </summary>
    private const string Scope = "b-qetwwxllgb";

    [Parameter]
    public IEnumerable<Issue> Issues { get; set; } = [];

    public sealed record Issue(string Text, bool Blocking = true);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // An empty sequence produces no markup at all, not even an empty list element.
        if (!Issues.Any())
        {
            return;
        }

        builder.OpenElement(0, "ul");
        builder.AddAttribute(1, "class", "issues");
        builder.AddAttribute(2, Scope);

        foreach (var issue in Issues)
        {
            builder.OpenElement(3, "li");
            // The same flag picks both class and icon: blocking gives error with circle-alert,
            // otherwise warning with info.
            builder.AddAttribute(4, "class", issue.Blocking ? "error" : "warning");
            builder.AddAttribute(5, Scope);

            builder.OpenComponent<LucideIcon>(6);
            builder.AddComponentParameter(7, "Name", issue.Blocking ? "circle-alert" : "info");
            builder.AddComponentParameter(8, "Size", 14);
            builder.CloseComponent();

            builder.AddMarkupContent(9, " ");

            builder.OpenElement(10, "span");
            builder.AddAttribute(11, Scope);
            builder.AddContent(12, issue.Text);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
