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

/// <summary>
/// The microscopes the scanner recognises, read from <c>known-microscopes.json</c>.
/// </summary>
public sealed class KnownMicroscopeCatalogue
{
    public const string FileName = "known-microscopes.json";

    private static readonly System.Text.Json.JsonSerializerOptions _jsonOptions = new(System.Text.Json.JsonSerializerDefaults.Web);

    private readonly KnownMicroscopeCatalogueFile _file;

    private KnownMicroscopeCatalogue(KnownMicroscopeCatalogueFile file)
    {
        _file = file;
    }

    /// <summary>A catalogue that knows no microscope and accepts no unknown camera.</summary>
    public static KnownMicroscopeCatalogue Empty { get; } = new(new KnownMicroscopeCatalogueFile());

    /// <summary>When true, cameras not on the list are accepted as generic microscopes.</summary>
    public bool IncludeUnknownCameras => _file.IncludeUnknownCameras;

    /// <summary>
    /// Loads the catalogue from the data directory, where an edited copy takes precedence, else from
    /// the application directory. With neither file present the catalogue is empty.
    /// </summary>
    public static KnownMicroscopeCatalogue Load(string dataDirectory, string applicationDirectory)
    {
        foreach (string directory in new[] { dataDirectory, applicationDirectory })
        {
            string path = Path.Combine(directory ?? string.Empty, FileName);
            if (File.Exists(path))
                return new KnownMicroscopeCatalogue(
                    System.Text.Json.JsonSerializer.Deserialize<KnownMicroscopeCatalogueFile>(File.ReadAllText(path), _jsonOptions) ?? new KnownMicroscopeCatalogueFile());
        }

        return Empty;
    }

    /// <summary>The microscope with this USB vendor and product identifier, or null.</summary>
    public KnownMicroscope? Find(string? vendorId, string? productId)
    {
        if (vendorId is null || productId is null)
            return null;

        return _file.Cameras.FirstOrDefault(camera =>
            string.Equals(camera.VendorId, vendorId, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(camera.ProductId, productId, StringComparison.OrdinalIgnoreCase));
    }
}
