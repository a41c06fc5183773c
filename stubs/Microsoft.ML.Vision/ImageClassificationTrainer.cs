// Stand-in for Microsoft.ML.Vision (not served): the trainer's options, architectures and metrics as callers set and read them.
// No network is trained here: Fit refuses with NotSupportedException.
using Microsoft.ML.Data;

namespace Microsoft.ML.Vision;

public sealed class ImageClassificationTrainer : IEstimator<ITransformer>
{
    private readonly Options _options;

    internal ImageClassificationTrainer(Options options) => _options = options;

    public enum Architecture { ResnetV2101, InceptionV3, MobilenetV2, ResnetV250 }

    public sealed class Options
    {
        public string FeatureColumnName { get; set; } = "Features";
        public string LabelColumnName { get; set; } = "Label";
        public int Epoch { get; set; } = 200;
        public int BatchSize { get; set; } = 10;
        public float LearningRate { get; set; } = 0.01f;
        public IDataView? ValidationSet { get; set; }
        public Architecture Arch { get; set; } = Architecture.InceptionV3;
        public bool TestOnTrainSet { get; set; } = true;
        public bool ReuseTrainSetBottleneckCachedValues { get; set; }
        public bool ReuseValidationSetBottleneckCachedValues { get; set; }
        public string? WorkspacePath { get; set; }
        public Action<ImageClassificationMetrics>? MetricsCallback { get; set; }
    }

    public sealed class ImageClassificationMetrics
    {
        public TrainMetrics? Train { get; set; }
        public BottleneckMetrics? Bottleneck { get; set; }

        public override string ToString() => Train?.ToString() ?? Bottleneck?.ToString() ?? string.Empty;
    }

    public sealed class TrainMetrics
    {
        public int Epoch { get; set; }
        public float Accuracy { get; set; }
        public float CrossEntropy { get; set; }
    }

    public sealed class BottleneckMetrics
    {
        public int Index { get; set; }
    }

    public ITransformer Fit(IDataView input) =>
        throw new NotSupportedException("Image classification training is not available in this build.");

    /// <summary>
    /// Throws here too, while ML.NET's trainer returns the output schema with its prediction
    /// columns added.
    /// </summary>
    public SchemaShape GetOutputSchema(SchemaShape inputSchema) =>
        throw new NotSupportedException("Image classification training is not available in this build.");
}
