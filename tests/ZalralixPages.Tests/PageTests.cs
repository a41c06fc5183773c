/*
 * Pages are rendered over the host registration that HostPages builds, and each test checks their
 * markup, chart options or stored results. PageTests adds an unlocked licence and a schema
 * interaction that does nothing, then initialises the measurement store. Most of its tests first
 * import a two-row CSV through ImportPanels, set up any service state the page reads, render the
 * page and wait for the expected output. UnlicensedPageTests keeps the program's own licence
 * registration and checks what Home does without a licence. The assembly attribute below makes
 * every test run one after another.
 */
using Bunit;
using CorUI.Services.Alert;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Jobs;
using Microsoft.Extensions.DependencyInjection;
using Vizor.ECharts;
using Zalralix.Components;
using Zalralix.Components.DataTable.DataViews;
using Zalralix.Pages;
using Zalralix.Services;
using Xunit;
using Zalralix.TestDoubles;

// CorWindow keeps its window service in a static, so the page tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalralixPages.Tests;

/// <summary>
/// Each page rendered over the program's services, begun behind the licence the way a try may: the test answers the
/// licence as unlocked, and the unknown-schema question of an import with the guess.
/// </summary>
public partial class PageTests : HostPages
{
    /// <summary>
    /// These registrations come after the host services that HostPages copied in, so resolving a
    /// single licence or schema interaction gets these ones.
    /// </summary>
    public PageTests()
    {
        Services.AddSingleton<IZalralixLicence, UnlockedLicence>();
        Services.AddSingleton<ISchemaImportInteraction, NoOpSchemaImportInteraction>();
        // A constructor cannot await, so the initialisation blocks here; it finishes before any
        // test body touches the store.
        Measurements.Initialize().GetAwaiter().GetResult();
    }

    /// <summary>
    /// The service is resolved from the container on each use, not kept in a field.
    /// </summary>
    private IMeasurementService Measurements => Services.GetRequiredService<IMeasurementService>();

    /// <summary>A two-row table imported from a CSV file, as the open dialog imports it.</summary>
    private async Task<string> ImportPanels()
    {
        var file = Path.Combine(Root, "panels.csv");
        // There are two rows, A and B, and their Gloss 60 values of 91.5 and 88 are the numbers
        // the Compare and FormulaManager tests check.
        await File.WriteAllTextAsync(file, "Sample,Gloss 60,Haze\nA,91.5,12.25\nB,88,9.5\n");
        var description = await Measurements.DescribeImport(file);
        // The progress callback is ignored, and the returned bundle id is taken as non-null.
        return (await Measurements.ImportPath(file, description.RecommendedId, CancellationToken.None, _ => { }))!;
    }

    [Fact]
    public async Task Home_lists_the_tables_of_the_vault()
    {
        await ImportPanels();
        var page = Render<Home>();
        // WaitForAssertion retries because the page loads the vault asynchronously after its first
        // render.
        page.WaitForAssertion(() => Assert.Contains("panels.csv", page.Markup));
    }

    [Fact]
    public async Task Measurement_shows_the_rows_of_a_stored_table()
    {
        var bundleId = await ImportPanels();
        var page = Render<Measurement>(parameters => parameters.Add(p => p.BundleId, bundleId));
        page.WaitForAssertion(() => Assert.Contains("91.5", page.Markup));
    }

    [Fact]
    public async Task Compare_plots_the_two_selected_measurements()
    {
        var bundleId = await ImportPanels();
        var table = Services.GetRequiredService<IDataTableService>();
        // The bundle and both measurement ids are set on the shared table service before
        // rendering, because Compare plots whatever is selected there.
        await table.SetBundle(bundleId);
        foreach (var id in await Measurements.GetMeasurementIds(table.Bundle))
            table.SelectedMeasurements.Add(id);

        var page = Render<Compare>(parameters => parameters.Add(p => p.BundleId, bundleId));

        page.WaitForAssertion(() => Assert.Contains("2 measurements", page.Markup));
        var series = Assert.IsType<LineSeries>(page.FindComponent<EChart>().Instance.Options!.Series![0]);
        // The data is sorted so that row order does not matter, which leaves the Gloss 60 values
        // 88 and 91.5.
        Assert.Equal([88.0, 91.5], ((IEnumerable<object>)series.Data!).Order());
    }

    [Fact]
    public void HistogramGraph_puts_its_categories_on_the_x_axis()
    {
        // One series with two points is enough to set the axis types.
        var graph = Render<HistogramGraph>(parameters => parameters.Add(p => p.GraphCoordinates, [[new GraphCoord(1, 4), new GraphCoord(2, 6)]]));

        var options = graph.FindComponent<EChart>().Instance.Options!;
        Assert.Equal((AxisType.Category, AxisType.Value), (((XAxis)options.XAxis!).Type, ((YAxis)options.YAxis!).Type));
    }

    [Fact]
    public void DatabaseBrowser_shows_the_open_vault()
    {
        var page = Render<DatabaseBrowser>();
        // The vault lives under the test's own data root, so the page shows the Root path.
        page.WaitForAssertion(() => Assert.Contains(Root, page.Markup));
    }

    [Fact]
    public void CategoryBrowser_lists_the_system_categories_without_instances()
    {
        var page = Render<CategoryBrowser>();
        page.WaitForAssertion(() => Assert.Contains("Customer", page.Markup));
        Assert.Contains("No instances yet", page.Markup);
    }

    [Fact]
    public void CategoryManager_lists_the_system_categories()
    {
        var page = Render<CategoryManager>();
        page.WaitForAssertion(() => Assert.Contains("AI classification", page.Markup));
    }

    [Fact]
    public async Task FormulaManager_computes_a_formula_column_on_the_rows()
    {
        var bundleId = await ImportPanels();
        var formulas = Services.GetRequiredService<IFormulaService>();
        // gloss_60 * 2 gives 91.5 * 2 = 183 for row A and 88 * 2 = 176 for row B.
        var column = await formulas.CreateFormulaColumn(new FormulaColumn { Name = "Double gloss", Formula = "gloss_60 * 2", ResultType = FormulaResultType.Number });
        await formulas.UpdateStoredFormulaColumnsForBundle(bundleId, [new StoredFormulaColumn { FormulaColumnId = column.Identifier, IsActive = true }]);
        await Services.GetRequiredService<IDataTableService>().SetBundle(bundleId);

        var page = Render<FormulaManager>();
        // The click sits inside WaitForAssertion so it is retried until the expand button has
        // rendered.
        page.WaitForAssertion(() => page.Find(".formula button[title='Expand']").Click());
        // The previews show two decimals and are sorted, so 176.00 comes before 183.00 whatever
        // order the rows are in.
        page.WaitForAssertion(() => Assert.Equal(["176.00", "183.00"], page.FindAll(".preview-value").Select(value => value.TextContent).Order()));
    }

    [Fact]
    public void SchemaManager_lists_the_built_in_schema()
    {
        var page = Render<SchemaManager>();
        page.WaitForAssertion(() => Assert.Contains("Jalsavo Default", page.Markup));
    }

    [Fact]
    public void JobMode_offers_the_example_templates()
    {
        var page = Render<JobMode>();
        page.WaitForAssertion(() => Assert.Contains("Hull roughness survey", page.Markup));
    }

    [Fact]
    public async Task TemplateDesigner_saves_a_template_that_opens_again()
    {
        var page = Render<TemplateDesigner>();
        page.WaitForAssertion(() => page.Find("input[placeholder='e.g. incoming inspection housing']").Input("Panel check"));
        // Single fails the test unless exactly one add button reads Instruction.
        page.FindAll(".td-add-button").Single(button => button.TextContent.Trim() == "Instruction").Click();
        await page.Find("button[title='Save']").ClickAsync(new());

        // The template must have been stored under the typed name before it is opened again by its
        // identifier.
        var saved = Assert.Single(await Services.GetRequiredService<IJobService>().GetTemplates(), template => template.Name == "Panel check");
        var reopened = Render<TemplateDesigner>(parameters => parameters.Add(p => p.TemplateId, saved.Identifier));
        reopened.WaitForAssertion(() => Assert.Equal("Panel check", reopened.Find(".td-title").TextContent));
    }

    [Fact]
    public void HubConnectWizard_reports_an_unreachable_hub()
    {
        var page = Render<HubConnectWizard>();
        page.WaitForAssertion(() => Assert.Contains("Elements Hub is not reachable", page.Markup));
    }

    [Fact]
    public async Task RecycleBin_lists_a_recycled_row()
    {
        var bundleId = await ImportPanels();
        var ids = await Measurements.GetMeasurementIds((await Measurements.GetMeasurementBundle(bundleId))!);
        // Only the first of the two rows is recycled, so the bin should hold exactly one item.
        await Services.GetRequiredService<IRecycleBinService>().RecycleMeasurements(bundleId, [ids[0]]);

        var page = Render<RecycleBin>(parameters => parameters.Add(p => p.BundleId, bundleId));
        page.WaitForAssertion(() => Assert.Single(page.FindAll(".bin-item")));
    }

    [Fact]
    public void AbbottFirestoneChart_drops_a_curve_the_parent_takes_away()
    {
        var chart = Render<AbbottFirestoneChart>(parameters => parameters.Add(p => p.CurveA, [new GraphCoord(0, 2), new GraphCoord(100, 1)]));
        Assert.True(chart.HasComponent<EChart>());

        // Rendering again with a null curve has to remove the chart that the first render created.
        chart.Render(parameters => parameters.Add(p => p.CurveA, null));

        Assert.False(chart.HasComponent<EChart>());
    }

    [Fact]
    public void ColorCell_keeps_no_colour_of_earlier_data()
    {
        var cell = Render<ColorCell>(parameters => parameters.Add(p => p.Data, new List<double> { 10, 20, 30 }));
        Assert.Contains("rgb(10, 20, 30)", cell.Markup);

        // After the list of three numbers gives rgb(10, 20, 30), string data must leave no colour
        // at all.
        cell.Render(parameters => parameters.Add(p => p.Data, "n/a"));

        Assert.DoesNotContain("rgb(", cell.Markup);
    }
}

/// <summary>Home over the program's registration as it starts with no licence installed.</summary>
public class UnlicensedPageTests : HostPages
{
    /// <summary>
    /// There is no licence override here, so Home starts with the registration the program itself
    /// makes.
    /// </summary>
    [Fact]
    public void Home_opens_unlicensed_and_its_licence_manager_button_opens_the_licence_manager()
    {
        var page = Render<Home>();

        page.Find("button[title='Licence Manager']").Click();

        // Loose JS interop records the invocation without answering it, so the test checks for an
        // open call whose URL ends with the licence manager path.
        Assert.Contains(JSInterop.Invocations, call => call.Identifier == "open" && call.Arguments[0] is string url && url.EndsWith("/licence-manager"));
    }

    [Fact]
    public void Unlicensed_a_new_table_is_refused_with_the_licence_message()
    {
        var alerts = new Alerts();
        // The recorder is registered before Render so that the page gets it and not the program's
        // alert service.
        Services.AddSingleton<IAlertService>(alerts);
        var page = Render<Home>();

        page.FindAll("button").First(button => button.TextContent.Contains("New Table")).Click();

        // The refusal must come from the licence check and not from the dialog flow, because the
        // name prompt was answered.
        page.WaitForAssertion(() => Assert.Equal(ZalralixLicence.RequiredMessage, alerts.Error));
    }

    /// <summary>Answers the new table's name and keeps the error shown, where the program shows dialogs.</summary>
    private sealed class Alerts : IAlertService
    {
        public string? Error { get; private set; }
        public Task ShowError(string title, string message) { Error = message; return Task.CompletedTask; }
        public Task ShowMessage(string title, string message, AlertStyle style = AlertStyle.Informational) => Task.CompletedTask;
        /// <summary>
        /// Every confirmation is declined.
        /// </summary>
        public Task<bool> ShowConfirm(string title, string message, AlertConfirmOptions? options = null) => Task.FromResult(false);
        /// <summary>
        /// The new table's name prompt is always answered with Panels.
        /// </summary>
        public Task<string?> ShowInput(string title, string message, AlertInputOptions? options = null) => Task.FromResult<string?>("Panels");
    }
}
