#region

using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jalsavo.Sdk.Devices.Aesthetix.Models;
using Jalsavo.Sdk.Devices.Business.Attributes;
using Jalsavo.Sdk.Devices.Business.Converters;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.SeltaVex;
using SkiaSharp;
using Newtonsoft.Json;
using Jalsavo.SolneLia.Entities;

#endregion

namespace Jalsavo.Sdk.Devices.Aesthetix.Business.Converters;

/// <summary>
/// Converter between the Aesthetix lib's Composite Object and the generic Aesthetix Result <see cref="Measurement" />
/// </summary>
public sealed class
    AesthetixMeasurementComponentToResultConverter : MeasurementComponentToResultConverterBase<
        AesthetixCompositeResultDto>
{
    #region Fields

    /// <summary>
    /// Shade images are a list, so their keys carry an index after this prefix; GetExposure strips
    /// the prefix to recover that index.
    /// </summary>
    private const string ShadeImageKeyPrefix = "ledShadeImages_";

    /// <summary>
    /// File names of single-image properties, taken from the DbInfo attribute on every byte[]
    /// property of the DTO; built once per process by reflection.
    /// </summary>
    private static readonly HashSet<string> SingleImageKeys = typeof(AesthetixCompositeResultDto)
        .GetProperties()
        .Where(p => p.PropertyType == typeof(byte[]) &&
                    p.GetCustomAttribute<DbInfo>() is not null)
        .Select<PropertyInfo, string>(p => p.GetCustomAttribute<DbInfo>()!.DbLocationName)
        .ToHashSet();

    /// <summary>
    /// Base names of list-image properties; their components are named
    /// "&lt;name&gt;_&lt;index&gt;", which IsImageFile matches by cutting at the last underscore.
    /// </summary>
    private static readonly HashSet<string> ListImageKeys = typeof(AesthetixCompositeResultDto)
        .GetProperties()
        .Where(p => p.PropertyType == typeof(List<byte[]>) &&
                    p.GetCustomAttribute<DbInfo>() is not null)
        .Select(p => p.GetCustomAttribute<DbInfo>()!.DbLocationName)
        .ToHashSet();

    /// <summary>
    /// Throws during type initialisation if ErrorData loses its DbInfo attribute, because of the
    /// null-forgiving access.
    /// </summary>
    private static readonly string ErrorsLocationId = (typeof(AesthetixCompositeResultDto)
        .GetProperty(nameof(AesthetixCompositeResultDto.ErrorData))!.GetCustomAttribute<DbInfo>())!.DbLocationId;

    private readonly AesthetixImageOutputFormat _imageFormat;

    /// <summary>
    /// Kernel suffix for each DTO image key (e.g. "Sur_Image", "Spot_Image", "Waviness_Image").
    /// The DTO image key and the kernel suffix differ for surface/waviness, so this gives a direct lookup into the per-image exposure dictionary.
    /// For the shade list, the DTO keys are indexed with <see cref="ShadeImageKeyPrefix" /> (for example, "ledShadeImages_0")
    /// and map to the kernel's "Shade_Image_" names; these are handled separately in GetExposure.
    /// </summary>
    private static readonly Dictionary<string, string> ImageKeyToKernelImageName = new()
    {
        ["surfaceImage"] = "Sur_Image",
        ["spotImage"] = "Spot_Image",
        ["wavinessImage"] = "Waviness_Image"
    };

    #endregion

    #region Constructors

    /// <summary>
    /// PNG is the default because it is the format the kernel supplies, so no re-encoding happens
    /// unless asked.
    /// </summary>
    public AesthetixMeasurementComponentToResultConverter(
        AesthetixImageOutputFormat imageFormat = AesthetixImageOutputFormat.Png)
        : base(new AesthetixMetadataAdapter())
    {
        _imageFormat = imageFormat;
    }

    #endregion

    #region Methods

    /// <summary>
    /// A name like "ledShadeImages_0" splits at the last '_' into "ledShadeImages"; a name with no
    /// underscore, or one starting with it, gives sep of -1 or 0 and only the single-image set is
    /// checked.
    /// </summary>
    private static bool IsImageFile(string filename) =>
        SingleImageKeys.Contains(filename) ||
        (filename.LastIndexOf('_') is var sep && sep > 0 && ListImageKeys.Contains(filename[..sep]));

    /// <inheritdoc />
    public override MeasurementComponent? ConvertToMeasurementComponent(AesthetixCompositeResultDto result)
    {
        // The base converter builds the tree; both passes run only when it returns a component.
        var converted = base.ConvertToMeasurementComponent(result);

        if (converted is not null)
        {
            // Images are handled before normalisation, which only rewrites SingleMeasurementData
            // values and leaves file data alone.
            ApplyImageFormatAndMetadata(converted, result);
            NormalizeComponentValues(converted);
        }

        return converted;
    }

    /// <summary>
    /// Errors are collapsed to a JSON string or dropped when empty, and point values become integer
    /// points, recursively through the tree.
    /// </summary>
    private static void NormalizeComponentValues(MeasurementComponent parent)
    {
        if (parent.Components is null)
            return;

        // Walk backwards so components can be removed in-place without skipping entries
        for (var i = parent.Components.Count - 1; i >= 0; i--)
        {
            var component = parent.Components[i];

            if (component.SourceIdentifier == ErrorsLocationId)
            {
                // An error component whose value is not a non-empty error list is removed, so an
                // empty error set leaves no entry behind.
                if (component.Data is SingleMeasurementData s && s.Value is List<AesthetixErrorDto> { Count: > 0 } errors)
                    s.Value = JsonConvert.SerializeObject(errors);
                else
                    parent.Components.RemoveAt(i);
                // Error components are not recursed into.
                continue;
            }

            if (component.Data is SingleMeasurementData singleData)
                singleData.Value = singleData.Value is List<AesthetixPointDto> points
                    ? points.Select(ToPointInt).ToArray()
                    : singleData.Value is AesthetixPointDto point
                        ? ToPointInt(point)
                        : singleData.Value;

            NormalizeComponentValues(component);
        }
    }

    /// <summary>
    /// Math.Round uses banker's rounding, so 2.5 becomes 2 and 3.5 becomes 4.
    /// </summary>
    private static PointInt ToPointInt(AesthetixPointDto point) => new((int)Math.Round(point.X), (int)Math.Round(point.Y));

    /// <summary>
    /// Encodes/crops each image in the tree according to <see cref="_imageFormat" /> and attaches its capture metadata.
    /// </summary>
    private void ApplyImageFormatAndMetadata(
        MeasurementComponent component,
        AesthetixCompositeResultDto result)
    {
        if (component.Data is FileBinaryData fileData &&
            fileData.Filename is { } key &&
            IsImageFile(key))
        {
            // Encoding happens before the metadata is built because the metadata depends on the
            // resulting MIME type.
            var (binary, mimeType) = EncodeImage(fileData.BinaryData, key, result);
            var metadata = BuildImageMetadata(result, key, mimeType);
            // A copy is made with "with" rather than changing the original FileBinaryData in
            // place.
            component.Data = fileData with
            {
                BinaryData = binary,
                MimeType = mimeType,
                Metadata = metadata
            };
        }

        foreach (var child in component.Components ?? [])
            ApplyImageFormatAndMetadata(child, result);
    }

    /// <summary>
    /// Returns the (bytes, mimeType) to store for an image, honouring <see cref="_imageFormat" />.
    /// Falls back to the stored full PNG when the requested format's bytes are unavailable,
    /// so an image can never be lost.
    /// </summary>
    private (byte[] Bytes, string MimeType) EncodeImage(
        byte[] storedPng, string key,
        AesthetixCompositeResultDto result)
    {
        // Raw bytes are looked up under the same key as the component file name.
        var hasRaw = result.RawImageBytes.TryGetValue(key, out var rawBytes);

        switch (_imageFormat)
        {
            case AesthetixImageOutputFormat.Jpeg:
            {
                // Margins are measured from the uncropped source, so they apply to the RAW frame;
                // the PNG path ignores them.
                var (x, right, y, bottom) = GetCropMargins(result, key);
                // Prefer the source-resolution RAW pixels: one encode, no PNG round-trip
                var jpeg = hasRaw
                    ? AesthetixImageCodec.EncodeJpeg(rawBytes!, x, right, y, bottom)
                    : AesthetixImageCodec.TranscodeToJpeg(storedPng);

                // A null result from either codec call sends the image down the PNG fallback.
                if (jpeg is not null)
                    return (jpeg, "image/jpeg");

                Logger.RLog.Warning("Could not re-encode image {Name} as JPEG, falling back to PNG.", key);
                return (storedPng, "image/png");
            }

            // Raw sensor data
            case AesthetixImageOutputFormat.Raw when hasRaw:
                // Raw output is returned uncropped; BuildImageMetadata widens the region to match.
                return (rawBytes!, "image/x-raw");
            case AesthetixImageOutputFormat.Raw:
                Logger.RLog.Warning("Raw bytes not available for image {Name}, falling back to PNG.", key);
                return (storedPng, "image/png");

            default:
                return (storedPng, "image/png");
        }
    }

    /// <summary>
    /// Returns the crop lost from each edge of the kernel's pre-crop image (left, right, top, bottom),
    /// as supplied by the lib in <c>ImageCropRegions</c>. A missing entry (no crop needed) yields zeros.
    /// </summary>
    private static (int Left, int Right, int Top, int Bottom) GetCropMargins(
        AesthetixCompositeResultDto result, string key)
    {
        // A missing region means no margins, so the whole image is kept.
        if (!result.ImageCropRegions.TryGetValue(key, out var region))
            return (0, 0, 0, 0);

        // Example: SourceWidth 2048, X 100, Width 1800 gives left 100 and right 148.
        return (region.X,
            region.SourceWidth - region.X - region.Width,
            region.Y,
            region.SourceHeight - region.Y - region.Height);
    }

    /// <summary>
    /// Assembles the <see cref="FileMetadata"/> attached to an image, or <c>null</c> when the kernel reported
    /// nothing for it. The region/light source/scale maps come straight from the lib's capture result;
    /// exposure comes from the kernel log. Absent pieces stay null.
    /// </summary>
    private static FileMetadata? BuildImageMetadata(
        AesthetixCompositeResultDto result,
        string key,
        string mimeType)
    {
        var hasRegion = result.ImageCropRegions.TryGetValue(key, out var region);
        var hasLightSource = result.ImageLightSources.TryGetValue(key, out var lightSource);
        var hasScale = result.ImageScales.TryGetValue(key, out var scale);
        var exposure = GetExposure(result, key);

        // Returns null only when all four pieces are missing.
        if (!hasRegion && !hasLightSource && !hasScale && exposure is null)
            return null;

        // In Raw mode no crop is applied: the stored file is the sensor frame at its original size,
        // so the region spans the whole sensor. Position is (0,0) and the dimensions are the
        // sensor's full SourceWidth/Height
        if (hasRegion && mimeType == "image/x-raw")
            region = region with { X = 0, Y = 0, Width = region.SourceWidth, Height = region.SourceHeight };

        return new FileMetadata
        {
            Image = new ImageMetadata
            {
                Region = hasRegion ? region : null,
                LightSource = hasLightSource ? lightSource : null,
                Scale = hasScale ? scale : null,
                Exposure = exposure
            }
        };
    }

    private static ImageExposureMetadata? GetExposure(
        AesthetixCompositeResultDto result, string key)
    {
        var exposures = result.ExposureTimes;
        // A null or empty exposure map yields no exposure.
        if (exposures is not { Count: > 0 })
            return null;

        string exposureKey;
        // Ordinal comparison, so the result does not depend on culture.
        if (key.StartsWith(ShadeImageKeyPrefix, StringComparison.Ordinal))
        {
            // Shade indexed key e.g. "Shade_Image_{i}"
            exposureKey = $"Shade_Image_{key[ShadeImageKeyPrefix.Length..]}";
        }
        else if (!ImageKeyToKernelImageName.TryGetValue(key, out exposureKey!))
        {
            return null; // no known kernel suffix for this image key
        }

        // A missing kernel entry leaves Exposure null rather than zero.
        return exposures.TryGetValue(exposureKey, out var microseconds)
                   ? new ImageExposureMetadata { Microseconds = microseconds }
                   : null;
    }

    #endregion
}
