/*
 * Shows an animated spinner of eight blade elements inside a container whose classes combine the
 * chosen size and an optional extra class; when Show is false nothing is rendered at all.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace CorUI.Controls;
public class Spinner : ComponentBase
{
    [Parameter]
    public string Class { get; set; }

    [Parameter]
    public bool Show { get; set; } = true;

    [Parameter]
    public SpinnerSize Size { get; set; } = SpinnerSize.Medium;

    public enum SpinnerSize
    {
        Small,
        Medium,
        Large
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // A hidden spinner emits no markup rather than hiding it with CSS.
        if (Show)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", CssClass);
            __builder.AddAttribute(2, "b-lx9nfpa3ve");
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "spinner " + SizeClass);
            __builder.AddAttribute(5, "b-lx9nfpa3ve");
            __builder.AddMarkupContent(6, "<div class=\"spinner-blade\" b-lx9nfpa3ve></div>\r\n            <div class=\"spinner-blade\" b-lx9nfpa3ve></div>\r\n            <div class=\"spinner-blade\" b-lx9nfpa3ve></div>\r\n            <div class=\"spinner-blade\" b-lx9nfpa3ve></div>\r\n            <div class=\"spinner-blade\" b-lx9nfpa3ve></div>\r\n            <div class=\"spinner-blade\" b-lx9nfpa3ve></div>\r\n            <div class=\"spinner-blade\" b-lx9nfpa3ve></div>\r\n            <div class=\"spinner-blade\" b-lx9nfpa3ve></div>");
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// Trim removes the trailing space left when Class is null or empty.
    /// </summary>
    private string CssClass => $"spinner-container {SizeClass} {Class}".Trim();
    /// <summary>
    /// Any enum value outside the three named ones falls back to "medium".
    /// </summary>
    private string SizeClass => Size switch
    {
        SpinnerSize.Small => "small",
        SpinnerSize.Medium => "medium",
        SpinnerSize.Large => "large",
        _ => "medium"
    };
}
