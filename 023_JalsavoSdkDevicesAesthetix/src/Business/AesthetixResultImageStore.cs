using System.Reflection;

using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Devices.Aesthetix.Models;
using Jalsavo.Sdk.Devices.Business.Attributes;

namespace Jalsavo.Sdk.Devices.Aesthetix.Business;

/// <summary>
/// Funnel for the images a kernel result carries. The kernel hands back device frames; the DTO also
/// holds a display image. <see cref="Store"/> keeps the device frame beside its DataVault key, writes
/// the display encoding into the DTO, and logs an error when no display encoding can be made. The
/// <c>ImageLightSources</c> and <c>ImageScales</c> maps record the capture facts the frame format cannot
/// carry themselves - which light an image shows and how big a pixel measures; a null value adds no entry.
/// </summary>
internal static class AesthetixResultImageStore
{
    internal static void Store(AesthetixCompositeResultDto result, string propertyName,
        byte[] rawInput, CropMargins? crop = null, double? millimetersPerPixel = null)
    {
        // Only properties carrying DbInfo get a raw copy and capture details; any other image
        // property still receives its display encoding below.
        if (ImagePropertyToDbLocationName.TryGetValue(propertyName, out string? dbLocationName))
        {
            result.RawImageBytes[dbLocationName] = rawInput;
            if (millimetersPerPixel is { } scale)
            {
                result.ImageScales[dbLocationName] = new ImageScaleMetadata { MillimetersPerPixel = scale };
            }
            if (crop is { } margins && AesthetixImageCodec.TryParseHeader(rawInput, out AesthetixImageCodec.FrameInfo frame))
            {
                result.ImageCropRegions[dbLocationName] = new ImageRegionMetadata
                {
                    X = margins.Left,
                    Y = margins.Top,
                    Width = frame.Width - margins.Left - margins.Right,
                    Height = frame.Height - margins.Top - margins.Bottom,
                    SourceWidth = frame.Width,
                    SourceHeight = frame.Height
                };
            }
        }
        // A null crop becomes all-zero margins, so the whole frame is encoded; the stored crop
        // region above is only written when margins were given and the header parsed.
        CropMargins c = crop ?? default;
        byte[]? display = AesthetixImageCodec.EncodePng(rawInput, c.Left, c.Right, c.Top, c.Bottom);
        if (display is null)
        {
            LogNotRendered(propertyName, rawInput);
            return;
        }
        // The property must exist on the DTO, since the null-forgiving lookup throws otherwise;
        // the display value goes in only after encoding succeeded, so a failed frame leaves the
        // property untouched.
        typeof(AesthetixCompositeResultDto).GetProperty(propertyName)!.SetValue(result, display);
    }

    internal static void StoreInList(AesthetixCompositeResultDto result, string propertyName, int index,
        byte[] rawInput, ImageLightSourceMetadata? lightSource = null, double? millimetersPerPixel = null)
    {
        // A name that is not a List of byte arrays, or an index outside the list, stores nothing,
        // not even the raw bytes.
        if (typeof(AesthetixCompositeResultDto).GetProperty(propertyName)!.GetValue(result)
                is not List<byte[]> list || index < 0 || index >= list.Count)
        {
            return;
        }
        if (ImagePropertyToDbLocationName.TryGetValue(propertyName, out string? dbLocationName))
        {
            // List entries share one DbInfo name, so the index suffix keeps them apart, for
            // example a name with index 2 becomes that name followed by "_2".
            string entryName = $"{dbLocationName}_{index}";
            result.RawImageBytes[entryName] = rawInput;
            if (lightSource is not null)
            {
                result.ImageLightSources[entryName] = lightSource;
            }
            if (millimetersPerPixel is { } scale)
            {
                result.ImageScales[entryName] = new ImageScaleMetadata { MillimetersPerPixel = scale };
            }
        }
        // List images are never cropped.
        byte[]? display = AesthetixImageCodec.EncodePng(rawInput, 0, 0, 0, 0);
        if (display is null)
        {
            LogNotRendered($"{propertyName}[{index}]", rawInput);
            return;
        }
        list[index] = display;
    }

    private static void LogNotRendered(string name, byte[] rawInput)
    {
        // When the header parses, the log shows the frame layout; otherwise only the byte count is
        // reported.
        string layout = AesthetixImageCodec.TryParseHeader(rawInput, out AesthetixImageCodec.FrameInfo frame)
            ? frame.Layout
            : $"invalid header, {rawInput.Length} bytes";
        RLog.Error("Kernel image {Name} has no display encoding ({Layout}) and is missing from the measurement.",
            name, layout);
    }

    /// <summary>Images the DTO can hold, keyed by the C# property name, mapped to the DbInfo name the database stores them as. Built by reflection from the DTO so a new image field is picked up with no second list to keep in step.</summary>
    private static readonly IReadOnlyDictionary<string, string> ImagePropertyToDbLocationName =
        typeof(AesthetixCompositeResultDto).GetProperties()
            .Where(p => (p.PropertyType == typeof(byte[]) || p.PropertyType == typeof(List<byte[]>))
                        && p.GetCustomAttribute<DbInfo>() is not null)
            .ToDictionary(p => p.Name, p => p.GetCustomAttribute<DbInfo>()!.DbLocationName);
}
