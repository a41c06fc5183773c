using System.Text.Json;
using Bunit;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Microsoft.Extensions.DependencyInjection;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Zalralix.Pages;
using Zalralix.Services;
using Zalralix.Services.Intents;
using Zalralix.Services.Intents.ImageLab;
using Xunit;

namespace ZalralixPages.Tests;

/// <summary>The Image Lab page over a measurement with a photo, as the intents find it while it is open.</summary>
public partial class PageTests
{
    [Fact]
    public async Task Get_image_lab_describes_the_open_lab_of_its_table_window()
    {
        var measurements = Measurements;
        var file = Path.Combine(Root, "photo.csv");
        await File.WriteAllTextAsync(file, "Sample,Gloss 60\nA,91.5\n");
        var bundleId = await measurements.ImportPath(file, (await measurements.DescribeImport(file)).RecommendedId, CancellationToken.None, _ => { });
        using var png = new MemoryStream();
        await new Image<Rgba32>(8, 6, new Rgba32(200, 120, 40)).SaveAsPngAsync(png);
        // The file goes into the vault's file store first, as a reference the compact row lists; stored with the row
        // as bytes it would become a plain file reference, which no image tab shows.
        var picture = await Services.GetRequiredService<IPartService>().StoreImage(png.ToArray(), "image/png");
        await measurements.StoreHarvested(bundleId!, new MeasurementComponentMetaTuple
        {
            Meta = new MeasurementMeta { Name = "Photo", SourceIdentifier = "photo-1" },
            Component = new MeasurementComponent
            {
                Type = MeasurementTypes.Composite, Name = "Photo", SourceIdentifier = "photo-1",
                Components = [new MeasurementComponent { Type = MeasurementTypes.ImageFile, Name = "Surface", SourceIdentifier = "Img0008", Data = new FileReferenceData { FileIdentifier = picture, MimeType = "image/png", Filename = "a.png" } }],
            },
        }, new HarvestStoreOptions(), CancellationToken.None);
        var bundle = (await measurements.GetMeasurementBundle(bundleId!))!;
        string? photo = null;
        foreach (var id in await measurements.GetMeasurementIds(bundle))
            if ((await measurements.GetCompactMeasurement(bundleId!, id))!.Files.Count > 0) photo = id;

        Render<ImageLab>(parameters => parameters.Add(p => p.BundleId, bundleId).Add(p => p.MeasurementId, photo).Add(p => p.Scope, "measurement:a1b2c3"));
        var runner = Services.GetRequiredService<IIntentRunner>();
        IntentResult result = null!;
        await WaitForCompleted(async () => result = await runner.RunAsync(new GetImageLab(), IntentStart.User("measurement:a1b2c3")));

        Assert.True(result.Succeeded, result.Summary());
        var lab = JsonSerializer.Serialize(result.Output!["lab"]);
        Assert.Contains("\"source\":\"Img0008\"", lab);
        Assert.Contains("\"width\":8,\"height\":6", lab);
    }

    // The page registers itself once it has loaded its measurement, which runs off the test's thread.
    private static async Task WaitForCompleted(Func<Task<IntentResult>> run)
    {
        for (var attempt = 0; attempt < 100 && !(await run()).Succeeded; attempt++)
            await Task.Delay(100);
    }
}
