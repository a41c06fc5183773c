/*
 * Shows one compact measurement in an 1150×820 window, or a placeholder when no measurement is
 * given. The window title is taken from the measurement once, at initialization. When a
 * measurement is present, rendering hands it to a MeasurementDetails component with sidebar
 * chrome. The selected tab is held here and bound two-way with that component.
 */
using InfiniLore.Lucide;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

using Zalralix.Components;
using Zalralix.Helpers;

namespace Zalralix.Pages;

/// <summary>
/// Window wrapper around <see cref="MeasurementDetails"/>.
/// </summary>
public class MeasurementDetailsWindow : ZalralixWindow
{
    /// <summary>
    /// Current tab, seeded from InitialTab and then updated only by MeasurementDetails through
    /// SelectedTabChanged.
    /// </summary>
    private string? _selectedTab;

    public override int Width { get; set; } = 1150;
    public override int Height { get; set; } = 820;

    [Parameter]
    public string? BundleId { get; set; }

    [Parameter]
    public CompactMeasurement? Measurement { get; set; }

    [Parameter]
    public string? InitialTab { get; set; }

    [Inject] private IStringLocalizer<Global> L { get; set; } = null!;

    protected override void OnInitialized()
    {
        // Read only at initialization, so later changes to InitialTab do not move the selected
        // tab.
        _selectedTab = InitialTab;

        // A null Measurement leaves Title at its inherited value.
        if (Measurement != null)
            Title = CompareMeasurementLabels.Describe(Measurement);
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (Measurement == null)
        {
            // Each sequence number is a fixed constant, and the renderer relies on them to diff
            // output between renders, so they must stay unique and stable.
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "details-window-empty");
            __builder.AddAttribute(2, "b-4z8eb9pnsn");
            __builder.OpenComponent<LucideIcon>(3);
            __builder.AddComponentParameter(4, nameof(LucideIcon.Name), "mouse-pointer-click");
            __builder.AddComponentParameter(5, nameof(LucideIcon.Size), 42);
            __builder.CloseComponent();
            // Keeps the whitespace between the icon and the label.
            __builder.AddMarkupContent(6, "\r\n        ");
            __builder.OpenElement(7, "span");
            __builder.AddAttribute(8, "b-4z8eb9pnsn");
            __builder.AddContent(9, L["No measurement selected"]);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenComponent<MeasurementDetails>(10);
            __builder.AddComponentParameter(11, nameof(MeasurementDetails.Chrome), DetailsChrome.Sidebar);
            __builder.AddComponentParameter(12, nameof(MeasurementDetails.Title), Title);
            __builder.AddComponentParameter(13, nameof(MeasurementDetails.BundleId), BundleId);
            __builder.AddComponentParameter(14, nameof(MeasurementDetails.Measurement), Measurement);
            // Passed by string name, so this must match the parameter names declared on
            // MeasurementDetails.
            __builder.AddComponentParameter(15, "SelectedTab", _selectedTab);
            __builder.AddComponentParameter(16, "SelectedTabChanged",
                Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this,
                    Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<string>(this,
                        __value =>
                        {
                            // Stores the tab chosen in the child, so the next render passes it
                            // back down as SelectedTab.
                            _selectedTab = __value;
                        }, _selectedTab)));
            __builder.CloseComponent();
        }
    }
}
