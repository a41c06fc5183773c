/*
 * Shows one measurement in a 700×700 dialog reached by a route that carries a bundle id and a
 * measurement id. Whenever the parameters are set, the measurement is fetched from the measurement
 * service. The page then renders a toolbar with a Data/Graphs/Images segmented control and a
 * content area that hands MeasurementDetails the bundle id, the loaded measurement and the chosen
 * view. ViewType is read by both fragments, so picking a segment changes the tab shown in the
 * content.
 */
using CorUI;
using CorUI.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Zalralix.Components;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Pages;

[Route("/details/{bundleId}/{measurementId}")]
public class Details : CorDialog
{
    [Parameter] public string? BundleId { get; set; }
    [Parameter] public string? MeasurementId { get; set; }

    [Inject] private IMeasurementService MeasurementService { get; set; } = null!;

    private string ViewType { get; set; } = "Data";
    private CompactMeasurement? _measurement;

    protected override async Task OnParametersSetAsync()
    {
        // If either route value is missing, no lookup is made and the measurement is cleared, so
        // MeasurementDetails receives null.
        _measurement = BundleId is null || MeasurementId is null
            ? null
            : await MeasurementService.GetCompactMeasurement(BundleId, MeasurementId);
    }

    public override int Width { get; set; } = 700;
    public override int Height { get; set; } = 700;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Page>(0);
        builder.AddAttribute(1, "ToolbarItems", (RenderFragment)RenderToolbar);
        builder.AddAttribute(6, "Content", (RenderFragment)RenderContent);
        builder.CloseComponent();
    }

    private void RenderToolbar(RenderTreeBuilder toolbar)
    {
        IEnumerable<string> views = ["Data", "Graphs", "Images"];

        toolbar.OpenComponent<SegmentedControl<string>>(2);
        toolbar.AddComponentParameter(3, "Items", views);
        toolbar.AddComponentParameter(4, "Value", ViewType);
        toolbar.AddComponentParameter(5, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => { ViewType = value ?? "Data"; }));
        toolbar.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder content)
    {
        content.OpenElement(7, "div");
        content.AddAttribute(8, "class", "details-content");
        content.OpenComponent<MeasurementDetails>(10);
        content.AddComponentParameter(11, "BundleId", BundleId);
        content.AddComponentParameter(12, "Measurement", _measurement);
        content.AddComponentParameter(13, "SelectedTab", ViewType);
        content.CloseComponent();
        content.CloseElement();
    }
}
