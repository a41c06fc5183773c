/*
 * Imports files through the measurement service exactly as the open dialog does, then checks what
 * the vault holds: device values, colour data, metrics of a guessed schema and recycle counts. One
 * test also covers X3P export of a height map and the host id that licences are bound to. Import
 * opens the vault on each host and collects the bundle's rows in sorted order. ImportText first
 * writes the text under a unique name in the shared data root.
 */
using System.Reflection;
using Jalsavo.AppearanceElements.Porters.Devices.X3p;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Jobs;
using Jalsavo.DataVault.Entities.Business.Schemas;
using Jalsavo.SeltaVex.Helpers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;
using Zalralix.Pages;
using Zalralix.Services;
using Zalralix.Services.Gloss;
using Zalralix.Services.Jobs;
using Zalralix.TestDoubles;

namespace ZalralixHost.Tests;

/// <summary>
/// Measurement jobs through the services as the program joins them, begun behind the licence: the
/// test's own setup answers the licence as unlocked and an unknown file's schema with the code's guess.
/// </summary>
public class MeasurementJobTests
{
    /// <summary>
    /// The setup runs after RegisterServices, so these registrations come last, and a single
    /// resolve returns the last registration of a service.
    /// </summary>
    private static IHost BuildHost() => TestData.BuildHost(services =>
    {
        services.AddSingleton<IZalralixLicence, UnlockedLicence>();
        services.AddSingleton<ISchemaImportInteraction, NoOpSchemaImportInteraction>();
    });

    /// <summary>A file imported as the open dialog imports it, with the importer its description recommends.</summary>
    private static async Task<(string BundleId, List<CompactMeasurement> Rows)> Import(IHost host, string path)
    {
        var measurements = host.Services.GetRequiredService<IMeasurementService>();
        // Each test builds a new host, so the vault is opened on it before importing.
        await measurements.Initialize();
        var description = await measurements.DescribeImport(path);
        var bundleId = (await measurements.ImportPath(path, description.RecommendedId, CancellationToken.None, _ => { }))!;
        var rows = new List<CompactMeasurement>();
        await foreach (var row in measurements.GetSortedMeasurements((await measurements.GetMeasurementBundle(bundleId))!, null))
            rows.Add(row);
        return (bundleId, rows);
    }

    private static async Task<(string BundleId, List<CompactMeasurement> Rows)> ImportText(IHost host, string name, string text)
    {
        // The Guid prefix keeps files of different tests apart in the shared data root.
        var path = Path.Combine(TestData.Root, $"{Guid.NewGuid():N}-{name}");
        await File.WriteAllTextAsync(path, text);
        return await Import(host, path);
    }

    [Fact]
    public async Task RaeDeviceValuesAreStoredAsTheTablesMetrics()
    {
        using var host = BuildHost();
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the output folder to the folder that holds the solution file, where the
        // sample device file lies.
        while (!File.Exists(Path.Combine(directory.FullName, "Enterprise.slnx")))
            directory = directory.Parent!;

        var (bundleId, rows) = await Import(host, Path.Combine(directory.FullName, "023_JalsavoSdkDevicesAesthetix", "data", "aesthetix-mock.rae"));

        // The gloss group's value, stored under the column the table lists.
        Assert.Equal(88.4, Convert.ToDouble(Assert.Single(rows).GetDataFor("Dbl0006")));
        var bundle = await host.Services.GetRequiredService<IMeasurementService>().GetMeasurementBundle(bundleId);
        Assert.Contains(bundle!.Metrics, metric => metric.MetricId == "Dbl0006");
    }

    [Fact]
    public async Task CxfObjectsAreStoredWithTheirLab()
    {
        using var host = BuildHost();
        var (_, rows) = await ImportText(host, "two.cxf", """
            <cc:CxF xmlns:cc="http://colorexchangeformat.com/CxF3-core"><cc:Resources><cc:ObjectCollection>
              <cc:Object Name="Red" Id="r"><cc:ColorValues><cc:ColorCIELab><cc:L>50</cc:L><cc:A>10</cc:A><cc:B>-5</cc:B></cc:ColorCIELab></cc:ColorValues></cc:Object>
              <cc:Object Name="Blue" Id="b"><cc:ColorValues><cc:ColorCIELab><cc:L>30</cc:L><cc:A>2</cc:A><cc:B>-40</cc:B></cc:ColorCIELab></cc:ColorValues></cc:Object>
            </cc:ObjectCollection></cc:Resources></cc:CxF>
            """);

        // Each row's LAB_L, LAB_A and LAB_B values as doubles, in the file's object order: Red,
        // then Blue.
        Assert.Equal([[50.0, 10.0, -5.0], [30.0, 2.0, -40.0]],
            rows.Select(row => new[] { "LAB_L", "LAB_A", "LAB_B" }.Select(id => Convert.ToDouble(row.GetDataFor(id))).ToArray()));
    }

    [Fact]
    public async Task HeightMapsAreWrittenAsX3pAndTheHostIdIsTheOneLicencesAreBoundTo()
    {
        using var host = BuildHost();
        // A 2 × 1 height map with heights 1 and 2 and a pixel size of 1.
        var plot = new GlossPlot3DData { Columns = 2, Rows = 1, HeightData = [1f, 2f], PixelSizeX = 1, PixelSizeY = 1 };

        var x3p = host.Services.GetRequiredService<ITopographyExportService>().ToX3p(plot, "µm", new CompactMeasurement(), "HEIGHT");

        // Heights given in µm are written in metres: 1 µm becomes 1e-6 and 2 µm becomes 2e-6.
        Assert.Equal([1e-6, 2e-6], X3pReader.Read(x3p!).Heights);
        Assert.Equal(SystemHelper.GetUniqueHardwareId(), await host.Services.GetRequiredService<ILicenceManagerService>().GetHostId());
    }

    [Fact]
    public async Task RecyclingAMeasurementCountsIt()
    {
        using var host = BuildHost();
        var (bundleId, rows) = await ImportText(host, "recycle.csv", "Sample,Gloss 60\nA,91.5\nB,88\n");

        // Recycling one of the two imported rows reports a count of 1.
        Assert.Equal(1, await host.Services.GetRequiredService<IRecycleBinService>().RecycleMeasurements(bundleId, [rows[0].Identifier]));
    }

    [Fact]
    public async Task TemplateDesignerListsTheMetricsOfASchemaGuessedFromACsv()
    {
        using var host = BuildHost();
        await ImportText(host, "guessed.csv", "Sample,Haze 20\nA,12.25\n");
        var designer = new TemplateDesigner();
        var schemas = await host.Services.GetRequiredService<ISchemaService>().GetAllSchemas();
        // The private _schemas field is set by reflection to the stored schemas that have an
        // identifier.
        typeof(TemplateDesigner).GetField("_schemas", BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(designer, schemas.Where(schema => schema.Identifier != null).ToList());

        // A step without its own schema lists the metrics of every schema, the guessed one's among them.
        var metrics = (IReadOnlyList<JobAnalysisMetric>)typeof(TemplateDesigner)
            .GetMethod("SchemaMetrics", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(designer, [new JobNode { NodeId = "" }])!;
        Assert.Contains(metrics, metric => metric.Id == "Haze 20");
    }
}
