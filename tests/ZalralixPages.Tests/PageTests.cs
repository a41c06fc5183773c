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
}
