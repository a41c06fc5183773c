/*
 * Lists the images and height maps of one measurement that the Image Lab can work on. The handler
 * looks the measurement up by bundle and measurement id through ImageLabMeasurements.Find in both
 * phases. CheckAsync turns a not-found message into an unmet prerequisite, and RunAsync passes the
 * found measurement and bundle to ImageLabImageLoader.DescribeSources.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Zalralix.Services.ImageLab;

namespace Zalralix.Services.Intents.ImageLab;

// ============================================================================
// list -- a measurement's sources
// ============================================================================

[Intent("list_image_lab_sources", "List a measurement's Image Lab sources", Access = IntentAccess.Read)]
[Description("Lists the images and height maps of a measurement the Image Lab can analyse (photo, texture/topography maps, gloss maps and the like), with the ids run_image_recipe and apply_image_recipe_to_table take as source.")]
public sealed record ListImageLabSources(
    [Description("The bundle (table) id.")] string BundleId,
    [Description("The measurement id.")] string MeasurementId) : IIntent;

public sealed class ListImageLabSourcesHandler(IMeasurementService measurements) : IntentHandler<ListImageLabSources>
{
    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(ListImageLabSources intent, IntentContext context)
    {
        var (_, _, notFound) = await ImageLabMeasurements.Find(measurements, intent.BundleId, intent.MeasurementId);
        // Find yields a null message when the measurement is found; any message becomes the single
        // unmet prerequisite.
        return notFound is null ? [] : new[] { Prerequisite.Unmet("measurement", notFound) };
    }

    protected override async Task RunAsync(ListImageLabSources intent, IntentContext context)
    {
        var (measurement, bundle, _) = await ImageLabMeasurements.Find(measurements, intent.BundleId, intent.MeasurementId);
        // Each source is reduced to its id, label and whether it is a height map; the
        // null-forgiving operators assume the measurement and bundle are still found.
        context.Output["sources"] = ImageLabImageLoader.DescribeSources(measurement!, bundle!)
            .Select(source => new { id = source.Id, label = source.Label, heightmap = source.IsHeightmap }).ToList();
    }
}
