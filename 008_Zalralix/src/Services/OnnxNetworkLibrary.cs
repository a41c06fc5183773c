using System.Text.Json;

namespace Zalralix.Services;

/// <summary>
/// One network in the library — imported or downloaded alike.
/// </summary>
public sealed class OnnxNetworkDescription
{
    /// <summary>
    /// Marks an architecture as a network held in the library.
    /// </summary>
    public const string ArchitecturePrefix = "onnx:";

    /// <summary>'onnx:&lt;Id&gt;' — the architecture a network presents, so an imported network composes.</summary>
    public string Architecture => ArchitecturePrefix + Id;

    /// <summary>The network's id an architecture names; null when it names none.</summary>
    public static string? IdOf(string architecture) =>
        architecture is not null && architecture.StartsWith(ArchitecturePrefix, StringComparison.Ordinal)
            ? architecture[ArchitecturePrefix.Length..]
            : null;

    /// <summary>
    /// Also what an architecture names after 'onnx:'; changing it changes Architecture.
    /// </summary>
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    /// <summary>Its file name in the network folder.</summary>
    public string FileName { get; set; } = "";

    public long SizeBytes { get; set; }

    public string InputName { get; set; } = "";

    /// <summary>Its single output.</summary>
    public string OutputName { get; set; } = "";

    /// <summary>Its input, in the shape it was declared with.</summary>
    public int Width { get; set; }

    public int Height { get; set; }

    /// <summary>
    /// When true the input tensor is laid out height, width, channels; otherwise channels come
    /// before height and width.
    /// </summary>
    public bool ChannelsLast { get; set; }

    /// <summary>
    /// How the network's output is reduced to FeatureCount values.
    /// </summary>
    public OnnxOutputPooling Pooling { get; set; }

    /// <summary>The length of its pooled output.</summary>
    public int FeatureCount { get; set; }

    public OnnxInputNormalization Normalization { get; set; }

    public DateTime ImportedAt { get; set; }
}

/// <summary>
/// The networks a host holds, and a place to put a file.
/// </summary>
public interface IImageNetworkLibrary
{
    /// <summary>Fired when the library changes.</summary>
    event System.Action? Changed;

    IReadOnlyList<OnnxNetworkDescription> Networks { get; }

    OnnxNetworkDescription? Find(string id);

    /// <summary>The file a network lives at, when it is there.</summary>
    string? PathOf(string id);

    /// <summary>Reads the model, reports what it presents, and holds it.</summary>
    Task<OnnxNetworkDescription> Import(string filePath, CancellationToken cancellationToken = default);

    Task Remove(string id);
}

/// <summary>
/// For hosts without a network folder: the library is always empty, lookups always miss, and
/// removing anything succeeds as a no-op.
/// </summary>
public sealed class NoOpImageNetworkLibrary : IImageNetworkLibrary
{
    /// <summary>
    /// Handlers are dropped, since this library never changes.
    /// </summary>
    public event System.Action? Changed { add { } remove { } }

    public IReadOnlyList<OnnxNetworkDescription> Networks => Array.Empty<OnnxNetworkDescription>();

    public OnnxNetworkDescription? Find(string id) => null;

    public string? PathOf(string id) => null;

    /// <summary>
    /// Throws at the call rather than returning a faulted task, so callers see the exception before
    /// any await.
    /// </summary>
    public Task<OnnxNetworkDescription> Import(string filePath, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("Own image networks are not supported in this host.");

    public Task Remove(string id) => Task.CompletedTask;
}

/// <summary>
/// A network known to run well here, offered for download with where it comes
/// from, its licence and its size.
/// </summary>
public sealed record TestedImageNetwork(
    string Name,
    string Id,
    string DownloadUrl,
    string PageUrl,
    string Licence,
    double SizeMegabytes,
    string Note);

/// <summary>
/// Ids here are matched against library ids, so a downloaded file can be told apart from an
/// imported one by id alone.
/// </summary>
public static class TestedImageNetworks
{
    // 'onnx-community/dinov2-small' as one ONNX file, in full and in 8-bit.
    public static readonly TestedImageNetwork[] All =
    {
        new(
            Name: "DINOv2 small",
            Id: "f22797eabf810a75",
            DownloadUrl: "https://huggingface.co/onnx-community/dinov2-small/resolve/main/onnx/model.onnx",
            PageUrl: "https://huggingface.co/onnx-community/dinov2-small",
            Licence: "Apache-2.0",
            SizeMegabytes: 88.5,
            Note: "Self-supervised vision transformer by Meta; strong general-purpose features."),

        new(
            Name: "DINOv2 small (quantized)",
            Id: "c179f8f7f592449c",
            DownloadUrl: "https://huggingface.co/onnx-community/dinov2-small/resolve/main/onnx/model_quantized.onnx",
            PageUrl: "https://huggingface.co/onnx-community/dinov2-small",
            Licence: "Apache-2.0",
            SizeMegabytes: 24.4,
            Note: "The same network in 8-bit: a quarter of the size, slightly less precise."),
    };

    /// <summary>
    /// Exact, case-sensitive match; an unknown id gives null.
    /// </summary>
    public static TestedImageNetwork? For(string id) => All.FirstOrDefault(network => network.Id == id);
}

/// <summary>How a network's output is reduced to one feature vector.</summary>
public enum OnnxOutputPooling
{
    None,
    Mean,
    ClassToken
}

/// <summary>How pixels are scaled before they enter a network.</summary>
public enum OnnxInputNormalization
{
    ImageNet,
    ZeroToOne,
    MinusOneToOne
}
