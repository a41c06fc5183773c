using Zalralix.ImageLab;

namespace Zalralix.Services.ImageLab;

/// One sample in the N-way compare view, with its own metric dictionary.
public sealed class ImageLabCompareSample
{
    public required string Label { get; init; }
    /// <summary>
    /// Loaded on demand and cancellable, so images are read only when the sample runs.
    /// </summary>
    public required Func<CancellationToken, Task<LayerStack>> LoadImage { get; init; }

    public Dictionary<string, ImageLabMetric> Metrics { get; } = new();
    public List<string> Warnings { get; } = new();
    public string? Error { get; set; }
    public bool HasRun { get; set; }

    /// <summary>
    /// Clears every result field so a rerun cannot mix old metrics or warnings with new ones.
    /// </summary>
    public void ResetResults()
    {
        Metrics.Clear();
        Warnings.Clear();
        Error = null;
        HasRun = false;
    }
}
