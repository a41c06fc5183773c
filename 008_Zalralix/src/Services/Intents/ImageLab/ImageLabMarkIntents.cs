using System.ComponentModel;
using Zalralix.Services.ImageLab;
using Zalralix.Services.ImageLab.Projects;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Services.Intents.ImageLab;

/// <summary>
/// One mark to put on an image, as an agent names it: the points get checked against the kind the same
/// way the Image Lab does when someone draws. The id is chosen by whoever saves it.
/// </summary>
public sealed record ImageLabMarkInput(
    [property: Description("point, line, area or strike (a detection struck out: the object under it no longer counts).")] string Kind,
    [property: Description("Points in pixels of the image source, as [x, y] pairs: one for a point or a strike, two for a line, three or more for an area.")] List<List<double>> Points,
    [property: Description("Optional label, e.g. \"Cut 1\".")] string? Label = null);

/// <summary>
/// Lists the marks on a measurement's image: points, lines, areas and strikes, in pixels of the image
/// source. A strike takes a detection out of every count, so a step can say what is left on the frame.
/// </summary>
[Intent("list_image_lab_marks", "List the marks on a measurement image", Access = IntentAccess.Read)]
[Description("Lists the marks drawn in the Image Lab on an image of a measurement: points, lines, areas and struck-out detections, in pixels of the image source. Steps read them; struck-out objects no longer count.")]
public sealed record ListImageLabMarks(
    [property: Description("The bundle (table) id.")] string BundleId,
    [property: Description("The measurement id.")] string MeasurementId,
    [property: Description("Source id or label (list_image_lab_sources); omitted, the marks of every source.")] string? Source = null) : IIntent;

/// <summary>
/// Lists the stored marks of one measurement, optionally narrowed to one image source; the check
/// step makes sure the measurement exists first.
/// </summary>
public sealed class ListImageLabMarksHandler(IMeasurementService measurements) : IntentHandler<ListImageLabMarks>
{
    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(ListImageLabMarks intent, IntentContext context)
    {
        var (_, _, fault) = await ImageLabMeasurements.Find(measurements, intent.BundleId, intent.MeasurementId);
        return fault is not null ? [Prerequisite.Unmet("measurement", fault)] : [];
    }

    protected override async Task RunAsync(ListImageLabMarks intent, IntentContext context)
    {
        var (measurement, bundle, _) = await ImageLabMeasurements.Find(measurements, intent.BundleId, intent.MeasurementId);
        // A source the measurement does not describe is still used as given, as a raw id, so marks
        // kept under an id no longer listed can be read; with no source asked for, every source's
        // marks come back.
        var sourceId = intent.Source is null ? null : ImageLabMeasurements.Choose(ImageLabImageLoader.DescribeSources(measurement!, bundle!), intent.Source, "The measurement").Item1?.Id ?? intent.Source;

        // Points go out as [x, y] pairs, the same shape set_image_lab_marks takes, so a listing
        // can be edited and sent back.
        context.Output["marks"] = bundle!.ImageLabMarks
            .Where(mark => mark.MeasurementId == intent.MeasurementId && (sourceId is null || mark.SourceId == sourceId))
            .Select(mark => new
            {
                mark.Id,
                mark.SourceId,
                mark.Kind,
                mark.Label,
                Points = mark.Points.Select(point => new[] { point.X, point.Y }).ToList(),
            })
            .ToList();
    }
}

/// <summary>
/// Replaces the marks on one source of a measurement with the given ones (an empty list removes them).
/// Every open Image Lab showing that measurement runs its steps again with them; applied image recipes
/// use them when the table is computed again.
/// </summary>
[Intent("set_image_lab_marks", "Set the marks on a measurement image", Access = IntentAccess.Write)]
[Description("Replaces the marks on one image source of a measurement with the given ones ([] removes them): points, lines, areas, or strikes that take a detection out of every count. An Image Lab showing that measurement runs its steps again with them; applied recipes use them when the table is computed again.")]
public sealed record SetImageLabMarks(
    [property: Description("The bundle (table) id.")] string BundleId,
    [property: Description("The measurement id.")] string MeasurementId,
    [property: Description("Source id or label the marks belong to (list_image_lab_sources).")] string Source,
    [property: Description("The marks, replacing the ones there are.")] List<ImageLabMarkInput> Marks) : IIntent;

/// <summary>
/// Replaces the marks of one source; nothing is saved unless every mark passes, so a bad mark
/// leaves the old ones in place.
/// </summary>
public sealed class SetImageLabMarksHandler(IMeasurementService measurements, ImageLabSessions sessions) : IntentHandler<SetImageLabMarks>
{
    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(SetImageLabMarks intent, IntentContext context)
    {
        // Resolve runs here and again in RunAsync, so the input is checked once more against the
        // state at run time.
        var (_, _, fault) = await Resolve(intent);
        return fault is not null ? [Prerequisite.Unmet("marks", fault)] : [];
    }

    protected override async Task RunAsync(SetImageLabMarks intent, IntentContext context)
    {
        // Resolve already succeeded in the check, so sourceId and marks are taken as set here.
        var (sourceId, marks, _) = await Resolve(intent);
        context.Step($"set {marks!.Count} marks on {intent.MeasurementId} / {sourceId}");
        // Saving comes before the sessions are told, so a window that recomputes reads the new
        // marks.
        await ImageLabMarks.Save(measurements, intent.BundleId, intent.MeasurementId, sourceId!, marks);

        // Every window showing this measurement runs its steps again, so the overlay matches.
        foreach (var session in sessions.Open.Where(session => session.BundleId == intent.BundleId && session.MeasurementId == intent.MeasurementId))
            await session.Apply(new ImageLabChange(null, null, false, null, true));

        context.Output["marks"] = marks.Count;
        context.Output["source"] = sourceId;
    }

    // The bundle has to exist and the source has to belong to the measurement; the marks are then checked
    // against the kind the same way the Image Lab does it when someone draws.
    private async Task<(string? source, List<StoredImageLabMark>? marks, string? fault)> Resolve(SetImageLabMarks intent)
    {
        var (measurement, bundle, fault) = await ImageLabMeasurements.Find(measurements, intent.BundleId, intent.MeasurementId);
        if (measurement is null)
            return (null, null, fault);

        var (source, sourceFault) = ImageLabMeasurements.Choose(ImageLabImageLoader.DescribeSources(measurement, bundle!), intent.Source, "The measurement");
        if (source is null)
            return (null, null, sourceFault);

        var stored = new List<StoredImageLabMark>();
        var labels = new Dictionary<string, int>();
        // A null list behaves like [] and removes every mark of the source.
        var asked = intent.Marks ?? [];
        for (var index = 0; index < asked.Count; index++)
        {
            var mark = asked[index];
            // Kinds are matched after trimming and lowercasing, so " Line" is stored as "line".
            var kind = (mark.Kind ?? "").Trim().ToLowerInvariant();
            // How many points a kind needs.
            (int least, int most) = kind switch
            {
                "point" or "strike" => (1, 1),
                "line" => (2, 2),
                "area" => (3, int.MaxValue),
                _ => (-1, -1),
            };
            // The first bad mark ends the whole call; the number in the message counts from 1.
            if (least < 0)
                return (null, null, $"Mark {index + 1}: kind must be point, line, area or strike, not '{mark.Kind}'.");

            var points = mark.Points ?? [];
            // Each point must be exactly two finite numbers: NaN or infinity is refused along with
            // pairs of the wrong length.
            if (points.Count < least || points.Count > most || points.Any(point => point is null || point.Count != 2 || point.Any(value => !double.IsFinite(value))))
            {
                // An area reads "at least 3", a line "2".
                var expected = least == most ? $"{least}" : $"at least {least}";
                return (null, null, $"Mark {index + 1} ({kind}) needs {expected} points as [x, y] pairs.");
            }

            // Counts each kind only to name unlabelled marks: a point, a line and another point
            // with no labels become "Point 1", "Line 1" and "Point 2". Marks that have a label
            // still raise the count.
            labels[kind] = labels.GetValueOrDefault(kind) + 1;
            stored.Add(new StoredImageLabMark
            {
                Id = Guid.NewGuid().ToString("N"),
                MeasurementId = intent.MeasurementId,
                SourceId = source.Id,
                Kind = kind,
                Label = string.IsNullOrWhiteSpace(mark.Label) ? $"{char.ToUpperInvariant(kind[0])}{kind[1..]} {labels[kind]}" : mark.Label.Trim(),
                Points = points.Select(point => new StoredImageLabMarkPoint { X = point[0], Y = point[1] }).ToList(),
            });
        }

        return (source.Id, stored, null);
    }
}
