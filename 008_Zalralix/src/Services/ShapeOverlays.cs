using System.Text.Json;
using System.Text.Json.Serialization;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Zalralix.Helpers;
using Jalsavo.SeltaVex.Logger;
using Schema;

namespace Zalralix.Services;

/// <summary>
/// Acceptance regions drawn over a measurement's images: reading, visibility, selection and hit testing.
/// </summary>
public static class ShapeOverlays
{
    /// <summary>The MIME type of an image overlay file.</summary>
    public const string MimeType = "application/vnd.jalsavo.image-overlay+json";

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private sealed record Contract(string Image, int Width, int Height, List<OverlayShape> Shapes);

    /// <summary>Parse an overlay file, keeping only rectangles of positive size; null when unreadable.</summary>
    public static ShapeOverlay? Parse(byte[] json)
    {
        try
        {
            var contract = JsonSerializer.Deserialize<Contract>(json, Json);
            // An overlay without an image or with a non-positive size cannot be placed over a
            // picture and counts as unreadable.
            if (contract is null || string.IsNullOrEmpty(contract.Image) || contract.Width <= 0 || contract.Height <= 0)
                return null;
            // A missing shape list reads as empty rather than failing, and null entries are
            // dropped before their fields are read.
            var shapes = (contract.Shapes ?? [])
                .Where(shape => shape is not null && shape.Kind == "rect" && shape.Width > 0 && shape.Height > 0)
                .ToList();
            return new(contract.Image, contract.Width, contract.Height, shapes);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>A measurement's image overlay files, those a device embedded with its results.</summary>
    public static IEnumerable<FileReference> Files(CompactMeasurement measurement) =>
        measurement.Files.SelectMany(collection => collection.Files).Where(file => file.MimeType == MimeType);

    /// <summary>The distinct groups in an overlay, in the order they first appear.</summary>
    public static IReadOnlyList<string> Groups(ShapeOverlay overlay) =>
        overlay.Shapes.Select(shape => shape.Group).Distinct().ToList();

    /// <summary>A shape's key, unique even when two groups reuse a label.</summary>
    public static string Key(OverlayShape shape) => $"{shape.Group}\u001f{shape.Label}";

    /// <summary>True once a shape's own group or its own label is turned off.</summary>
    public static bool IsHidden(OverlayShape shape, IReadOnlySet<string> hidden) =>
        hidden is not null && (hidden.Contains(shape.Group) || hidden.Contains(Key(shape)));

    /// <summary>True while a shape should be drawn and may be selected.</summary>
    public static bool IsDrawn(OverlayShape shape, IReadOnlySet<string> hidden, IReadOnlySet<string> selected) =>
        !IsHidden(shape, hidden) || (selected is not null && selected.Contains(Key(shape)));

    /// <summary>The drawn regions containing a point, in the overlay's order.</summary>
    public static IReadOnlyList<OverlayShape> HitTest(ShapeOverlay overlay, double x, double y, IReadOnlySet<string> hidden, IReadOnlySet<string> selected = null) =>
        overlay.Shapes
            .Where(shape => IsDrawn(shape, hidden, selected) &&
                            x >= shape.X && x < shape.X + shape.Width &&
                            y >= shape.Y && y < shape.Y + shape.Height)
            .ToList();

    /// <summary>
    /// Apply a click. A plain click replaces the selection with the clicked regions;
    /// with shift, each clicked region is removed when already selected and added otherwise.
    /// </summary>
    public static void Select(ISet<string> selected, IEnumerable<OverlayShape> regions, bool shift)
    {
        if (!shift)
            selected.Clear();
        // Distinct keeps a region that two overlapping shapes share from being toggled twice by
        // one shift click, which would leave it unchanged.
        foreach (var key in regions.Select(Key).Distinct())
        {
            // Remove reports whether the key was present, so one lookup both detects and undoes a
            // prior selection; without shift the set was just cleared and nothing is removed.
            if (shift && selected.Remove(key))
                continue;
            selected.Add(key);
        }
    }

    /// <summary>A column name for a region array, without its trailing " ROIs" or " ROI".</summary>
    public static string ColumnName(string arrayName)
    {
        foreach (var suffix in new[] { " ROIs", " ROI" })
        {
            // The longer suffix is tried first, so "Height ROIs" loses " ROIs" and not just the
            // trailing "s". A name that is only the suffix, such as " ROI", is kept whole rather
            // than cut to empty.
            if (arrayName.Length > suffix.Length && arrayName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                return arrayName[..^suffix.Length];
        }
        return arrayName;
    }

    /// <summary>A group's regions, one per label a row offers.</summary>
    public static IReadOnlyList<OverlayShape> Regions(IEnumerable<OverlayShape> shapes, string group) =>
        shapes.Where(shape => shape.Group == group).DistinctBy(Key).ToList();

    /// <summary>A group's regions turned off, so its toggle can show a partial state.</summary>
    public static int HiddenCount(IEnumerable<OverlayShape> shapes, string group, IReadOnlySet<string> hidden) =>
        Regions(shapes, group).Count(shape => hidden.Contains(Key(shape)));

    /// <summary>Turn a group and every one of its regions back on.</summary>
    public static void ShowAll(IEnumerable<OverlayShape> shapes, string group, ISet<string> hidden)
    {
        hidden.Remove(group);
        foreach (var shape in Regions(shapes, group))
            hidden.Remove(Key(shape));
    }

    /// <summary>Turn a shape's own label on or off, on from off and off from on, leaving its group as is.</summary>
    public static void Toggle(OverlayShape shape, ISet<string> hidden)
    {
        // Remove returns false when the key was absent, which then turns the label off.
        if (!hidden.Remove(Key(shape)))
            hidden.Add(Key(shape));
    }

    /// <summary>A region's tooltip: its group and label, then one line per value.</summary>
    public static string Tooltip(OverlayShape shape, CompactMeasurement measurement, IReadOnlyList<Metric> metrics) =>
        string.Join("\n", Values(shape, measurement, metrics).Select(value => value.Unit is null
            ? $"{value.Name}: {value.Value}"
            : $"{value.Name}: {value.Value} {value.Unit}")
            .Prepend($"{shape.Group}: {shape.Label}"));

    /// <summary>A region's signals, in the order the image declares them.</summary>
    public static IReadOnlyList<ShapeValue> Values(OverlayShape shape, CompactMeasurement measurement, IReadOnlyList<Metric> metrics)
    {
        var values = new List<ShapeValue>();
        foreach (var reference in shape.Metrics ?? [])
        {
            // An indexed entry such as "id[3]" is preferred; otherwise the whole array is read,
            // flattened and the element at the index taken. A string is excluded because it is
            // itself enumerable by character.
            var value = measurement.GetDataFor($"{reference.Id}[{reference.Index}]")
                        ?? (measurement.GetDataFor(reference.Id) is System.Collections.IEnumerable list and not string
                            ? list.Flatten().ElementAtOrDefault(reference.Index)
                            : null);
            // An array element's own metric wins; the array's metric stands in when no element is
            // listed. A value without a metric to name it is dropped.
            var named = metrics?.FirstOrDefault(found => found.Parent == reference.Id && found.ArrayLocation == reference.Index)
                        ?? metrics?.FirstOrDefault(found => found.MetricId == reference.Id);
            if (value is null || named is null)
                continue;
            var name = MetricDisplayNames.DisplayName(named);
            // The column comes from the array's metric, so every element of one array shares a
            // column such as "Height" even when each element has its own name.
            var array = metrics?.FirstOrDefault(found => found.MetricId == reference.Id);
            values.Add(new(name, value.ToDisplayString(named), MetricDisplayNames.UnitAfter(name, named.Unit),
                ColumnName(array is null ? name : MetricDisplayNames.DisplayName(array))));
        }
        return values;
    }

    /// <summary>Every image overlay a measurement embedded, keyed by the image it belongs to.</summary>
    public static async Task<Dictionary<string, ShapeOverlay>> Load(CompactMeasurement measurement, Func<string, Task<byte[]>> loadFile)
    {
        var overlays = new Dictionary<string, ShapeOverlay>();
        foreach (var file in Files(measurement))
        {
            try
            {
                var overlay = Parse(await loadFile(file.Id));
                if (overlay is not null)
                    overlays[overlay.Image] = overlay;
            }
            catch (Exception ex)
            {
                RLog.Debug(ex, "Image overlay {File} not readable", file.Id);
            }
        }
        return overlays;
    }
}
