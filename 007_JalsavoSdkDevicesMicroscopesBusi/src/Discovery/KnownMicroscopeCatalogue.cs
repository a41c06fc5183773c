using System.Text.Json.Serialization;

namespace Jalsavo.Sdk.Devices.Microscopes.Business.Discovery;

/// <summary>
/// The record of one USB microscope the SDK recognises.
/// </summary>
public sealed record KnownMicroscope
{
    /// <summary>The USB vendor identifier, 4 hexadecimal digits, e.g. <c>0D62</c>.</summary>
    public string VendorId { get; init; } = string.Empty;

    /// <summary>The USB product identifier, 4 hexadecimal digits, e.g. <c>0046</c>.</summary>
    public string ProductId { get; init; } = string.Empty;

    /// <summary>The manufacturer, e.g. <c>Dino-Lite</c>.</summary>
    public string? Vendor { get; init; }

    /// <summary>The model name, e.g. <c>AM7519-PM</c>.</summary>
    public string? Model { get; init; }

    /// <summary>Operator-facing notes.</summary>
    public string? Notes { get; init; }

    /// <summary>A display name assembled from <see cref="Vendor"/> and <see cref="Model"/>.</summary>
    [JsonIgnore]
    public string DisplayName => (Vendor, Model) switch
    {
        ({ Length: > 0 } vendor, { Length: > 0 } model) => vendor + " " + model,
        ({ Length: > 0 } vendor, _) => vendor,
        (_, { Length: > 0 } model) => model,
        _ => "USB " + VendorId + ":" + ProductId
    };
}

/// <summary>
/// The root object of the catalogue file.
/// </summary>
public sealed record KnownMicroscopeCatalogueFile
{
    /// <summary>The file schema version.</summary>
    public int Version { get; init; } = 1;

    /// <summary>When true, a camera that is not on the list is accepted as generic UVC microscope.</summary>
    public bool IncludeUnknownCameras { get; init; }

    /// <summary>The recognised microscopes.</summary>
    public List<KnownMicroscope> Cameras { get; init; } = [];
}
