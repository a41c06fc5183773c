/*
 * Holds the overlay data types and their JSON form: camelCase names, with null fields left out, so
 * shapes without Metrics, such as those from live frames, carry no metrics key.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jalsavo.Sdk.Devices.Id.Models;

/// <summary>
/// Source image with Id sampled-area overlays.
/// </summary>
public sealed record ImageOverlay(
    string Image,
    int Width,
    int Height,
    IReadOnlyList<ImageOverlayShape> Shapes)
{
    public const string MimeType = "application/vnd.jalsavo.image-overlay+json";

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public byte[] ToJson() => JsonSerializer.SerializeToUtf8Bytes(this, Json);

    /// <summary>
    /// Returns null for a JSON literal null; malformed input throws JsonException.
    /// </summary>
    public static ImageOverlay? FromJson(byte[] json)
        => JsonSerializer.Deserialize<ImageOverlay>(json, Json);
}

public sealed record ImageOverlayShape(
    string Kind,
    int X,
    int Y,
    int Width,
    int Height,
    string Group,
    string Label,
    IReadOnlyList<ImageOverlayMetric>? Metrics = null);

/// <summary>
/// Id names a value column, and Index is the position in that column.
/// </summary>
public sealed record ImageOverlayMetric(string Id, int Index);
