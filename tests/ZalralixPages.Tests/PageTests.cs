using Bunit;
using CorUI;
using Microsoft.Extensions.DependencyInjection;
using Zalralix;
using Zalralix.NativeCore.Services;
using Zalralix.Pages;
using Xunit;

// CorWindow keeps its window service in a static, so the page tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalralixPages.Tests;

/// <summary>
/// Each page rendered over the services ZalralixServiceBuilder registers and the stores the host puts over them,
/// with the vault in a temporary folder.
/// </summary>
public class PageTests : BunitContext, IAsyncLifetime
{
    private readonly string _config = Directory.CreateTempSubdirectory("zalralix-pages-").FullName;

    public PageTests()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddCorUIWeb();
        Services.AddZalralix(_config);
        HostServices.Add(Services, _config);
        Measurements.Initialize().GetAwaiter().GetResult();
    }

    private MeasurementService Measurements => Services.GetRequiredService<MeasurementService>();

    /// <summary>A two-row table imported from a CSV file, as the open dialog imports it.</summary>
    private async Task<string> ImportPanels()
    {
        var file = Path.Combine(_config, "panels.csv");
        await File.WriteAllTextAsync(file, "Sample,Gloss 60,Haze\nA,91.5,12.25\nB,88,9.5\n");
        var description = await Measurements.DescribeImport(file);
        return await Measurements.ImportPath(file, description.RecommendedId, CancellationToken.None, _ => { });
    }

    // The web view storage only disposes asynchronously, so the container is disposed through DisposeAsync.
    protected override void Dispose(bool disposing)
    {
    }

    Task IAsyncLifetime.InitializeAsync() => Task.CompletedTask;

    async Task IAsyncLifetime.DisposeAsync()
    {
        await DisposeAsync();
        try { Directory.Delete(_config, true); } catch (IOException) { }
    }

    [Fact]
    public async Task Home_lists_the_tables_of_the_vault()
    {
        await ImportPanels();
        var page = Render<Home>();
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
    public async Task Compare_opens_over_a_stored_table()
    {
        var bundleId = await ImportPanels();
        var page = Render<Compare>(parameters => parameters.Add(p => p.BundleId, bundleId));
        page.WaitForAssertion(() => Assert.Contains("Compare", page.Markup));
    }

    [Fact]
    public void LicenceManager_lists_no_licences_from_an_empty_store()
    {
        var page = Render<LicenceManager>();
        Assert.Contains("licence", page.Markup, StringComparison.OrdinalIgnoreCase);
    }
    [Fact]
    public void Settings_opens_on_the_general_page_with_the_language()
    {
        var page = Render<Settings>();
        Assert.Contains("Language", page.Markup);
        Assert.Contains("English", page.Markup);
    }

    [Fact]
    public void DatabaseBrowser_shows_the_open_vault()
    {
        var page = Render<DatabaseBrowser>();
        page.WaitForAssertion(() => Assert.Contains(_config, page.Markup));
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
    public void FormulaManager_starts_without_formula_columns()
    {
        var page = Render<FormulaManager>();
        page.WaitForAssertion(() => Assert.Contains("No formula columns yet", page.Markup));
    }

    [Fact]
    public void SchemaManager_lists_the_built_in_schema()
    {
        var page = Render<SchemaManager>();
        page.WaitForAssertion(() => Assert.Contains("Jalsavo Default", page.Markup));
    }

    [Fact]
    public void PartEditor_asks_for_an_image_of_a_new_part()
    {
        var page = Render<PartEditor>();
        page.WaitForAssertion(() => Assert.Contains("No image selected", page.Markup));
    }

    [Fact]
    public void JobMode_offers_the_example_templates()
    {
        var page = Render<JobMode>();
        page.WaitForAssertion(() => Assert.Contains("Hull roughness survey", page.Markup));
    }

    [Fact]
    public void JobRunner_without_templates_points_to_job_mode()
    {
        var page = Render<JobRunner>();
        page.WaitForAssertion(() => Assert.Contains("There are no templates yet", page.Markup));
    }

    [Fact]
    public void TemplateDesigner_opens_a_new_template()
    {
        var page = Render<TemplateDesigner>();
        page.WaitForAssertion(() => Assert.Contains("New template", page.Markup));
    }

    [Fact]
    public async Task TemplateDesigner_does_not_save_a_template_without_a_name()
    {
        var page = Render<TemplateDesigner>();
        page.WaitForAssertion(() => Assert.Contains("The template needs a name.", page.Markup));

        _ = page.Find("button[title='Save']").ClickAsync(new());

        Assert.Empty(await Services.GetRequiredService<Zalralix.Services.IJobService>().GetTemplates());
    }

    [Fact]
    public void Importing_shows_its_progress_notice()
    {
        var page = Render<Importing>();
        Assert.Contains("May take some time", page.Markup);
    }

    [Fact]
    public void ImageLab_says_where_it_is_available()
    {
        var page = Render<ImageLab>();
        page.WaitForAssertion(() => Assert.Contains("Image Lab", page.Markup));
    }

    [Fact]
    public void AiLab_says_where_training_is_available()
    {
        var page = Render<AiLab>();
        page.WaitForAssertion(() => Assert.Contains("AI Lab", page.Markup));
    }

    [Fact]
    public void HubConnectWizard_reports_an_unreachable_hub()
    {
        var page = Render<HubConnectWizard>();
        page.WaitForAssertion(() => Assert.Contains("Elements Hub is not reachable", page.Markup));
    }

    [Fact]
    public void RecycleBin_starts_empty()
    {
        var page = Render<RecycleBin>();
        page.WaitForAssertion(() => Assert.Contains("The recycle bin is empty", page.Markup));
    }

    [Fact]
    public void ReferenceManager_starts_without_references()
    {
        var page = Render<ComparisonEditor>();
        page.WaitForAssertion(() => Assert.Contains("No references yet", page.Markup));
    }

    [Fact]
    public void ModelManager_starts_without_models()
    {
        var page = Render<ModelManager>();
        page.WaitForAssertion(() => Assert.Contains("No AI models yet", page.Markup));
    }

    [Fact]
    public void ModelExplorer_starts_without_trained_models()
    {
        var page = Render<ModelExplorer>();
        page.WaitForAssertion(() => Assert.Contains("No trained models yet", page.Markup));
    }
}
