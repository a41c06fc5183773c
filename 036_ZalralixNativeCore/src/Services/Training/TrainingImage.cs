namespace Zalralix.NativeCore.Services.Training;

/// <summary>
/// One rendered sample for training or preview; Png holds the encoded image bytes and Label the
/// class it is fitted against.
/// </summary>
public record TrainingImage(string MeasurementId, string Label, byte[] Png)
{
    /// <summary>The measurement's numeric values a fused model takes beside the image, in the model's order; null when none.</summary>
    public float[]? Numeric { get; init; }
}
