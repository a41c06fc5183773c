using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.ML;
using Microsoft.ML.Data;
using Microsoft.ML.Transforms;
using Microsoft.ML.Transforms.Image;
using Zalralix.Services;

namespace Zalralix.NativeCore.Services.Training;

/// <summary>
/// Trains a model whose images are embedded by a pretrained vision network and whose numeric
/// inputs are filled, repeated and concatenated beside the embedding.
///
/// The network is not retrained: images are resized to the size it was trained at and its
/// embedding is used as a fixed feature extractor, under a maximum-entropy classifier. Each
/// image is embedded once up front, so the classifier trains on the cached embeddings.
///
/// The saved pipeline begins with the image encoder, so a model file carries both stages and
/// its input is the image and its numeric values.
/// </summary>
public class FusionTrainer
{
    /// <summary>The image side the network consumes, in pixels.</summary>
    public const int ImageSize = 224;

    const string EmbeddingColumn = "Embedding";

    /// <param name="trainingImages">The images the classifier is fitted on.</param>
    /// <param name="validationImages">The images the fitted classifier is scored on.</param>
    public ModelTrainer.TrainOutcome Train(
        IReadOnlyList<TrainingImage> trainingImages,
        IReadOnlyList<TrainingImage> validationImages,
        int numericCount,
        string outputZipPath,
        Action<TrainingProgress>? progressCallback = null,
        CancellationToken cancellationToken = default)
    {
        // Both lists must be non-empty: the first training image fixes the encoder's schema and
        // the embedding length, and the validation set is what the accuracy is scored on.
        if (trainingImages.Count == 0)
            throw new InvalidOperationException("No training images.");
        if (validationImages.Count == 0)
            throw new InvalidOperationException("No validation images.");
        if (numericCount < 1)
            throw new ArgumentOutOfRangeException(nameof(numericCount),
                "A model with numeric inputs needs at least one value.");

        // A fixed seed makes repeated runs over the same images train the same model.
        var ml = OnnxThreading.Configure(new MLContext(seed: 1));
        var schema = FusedModelInput.Schema(numericCount);

        var imageEncoder = PixelInput(ml)
            .Append(ml.Transforms.DnnFeaturizeImage(EmbeddingColumn,
                        m => m.ModelSelector.ResNet18(ml, m.OutputColumn, m.InputColumn), "Pixels"),
                    TransformerScope.Everything);
        // The encoder has nothing to learn; one row is enough to fix its schema.
        using var imageTypes = imageEncoder.Fit(ml.Data.LoadFromEnumerable<FusedModelInput>(
            [ToInput(trainingImages[0], numericCount)], schema));

        // A prediction engine is not thread-safe, so embedding runs one image at a time on this
        // thread.
        using var engine = ml.Model.CreatePredictionEngine<FusedModelInput, EmbeddingOutput>(
            imageTypes, inputSchemaDefinition: schema);

        var totalImages = trainingImages.Count + validationImages.Count;
        // Progress counts run across both sets: training images report 1 to its count, validation
        // images continue from there up to the total.
        var trainingRows = Embed(engine, trainingImages, numericCount, 0, totalImages,
                                 progressCallback, cancellationToken);
        var validationRows = Embed(engine, validationImages, numericCount, trainingImages.Count,
                                   totalImages, progressCallback, cancellationToken);

        progressCallback?.Invoke(new TrainingProgress(TrainingPhase.PreparingData, 0, 0));
        cancellationToken.ThrowIfCancellationRequested();

        // Every embedding has the length of the first one, since the same encoder produces them
        // all; the schema needs the exact size before rows can be loaded.
        var tensorSize = trainingRows[0].Embedding.Length;
        var embeddedSchema = SchemaDefinition.Create(typeof(EmbeddedRow), SchemaDefinition.Direction.Both);
        var column = embeddedSchema[EmbeddingColumn];
        column.ColumnType = new VectorDataViewType(NumberDataViewType.Single, tensorSize);
        embeddedSchema["Numeric"].ColumnType = new VectorDataViewType(NumberDataViewType.Single, numericCount);

        var cached = ml.Data.LoadFromEnumerable(trainingRows.Concat(validationRows), embeddedSchema);

        // Keyed over training and validation rows alike, so a label only the validation set
        // holds still has a key.
        var mapKey = ml.Transforms.Conversion.MapValueToKey(
                        "LabelKey", "Label",
                        keyOrdinality: ValueToKeyMappingEstimator.KeyOrdinality.ByValue)
                     .Fit(cached);

        // For a 512-long embedding and 4 numeric values, 512 / 16 gives 32 repeats, 128 values in
        // all, a quarter of the embedding.
        var repeats = NumericRepeats(tensorSize, numericCount);
        string[] featureColumns = [EmbeddingColumn, .. Enumerable.Repeat("NumericFilled", repeats)];

        // Mean replacement fills the NaN rows that ToInput makes for images with missing or
        // wrongly sized numeric values, using the training rows' means.
        var model = ml.Transforms.ReplaceMissingValues("NumericFilled", "Numeric",
                        MissingValueReplacingEstimator.ReplacementMode.Mean)
            .Append(ml.Transforms.Concatenate("Features", featureColumns))
            .Append(ml.Transforms.NormalizeMeanVariance("Features"))
            .Append(ml.MulticlassClassification.Trainers.LbfgsMaximumEntropy("LabelKey", "Features"))
            .Append(ml.Transforms.Conversion.MapKeyToValue("PredictedLabel"))
            .Fit(mapKey.Transform(ml.Data.LoadFromEnumerable(trainingRows, embeddedSchema)));

        cancellationToken.ThrowIfCancellationRequested();
        progressCallback?.Invoke(new TrainingProgress(TrainingPhase.Evaluating, 0, 0));
        // Evaluated on the key column built over both sets, so validation labels map to the same
        // keys the classifier was trained on.
        var metrics = ml.MulticlassClassification.Evaluate(
            model.Transform(mapKey.Transform(ml.Data.LoadFromEnumerable(validationRows, embeddedSchema))),
            "LabelKey");

        progressCallback?.Invoke(new TrainingProgress(TrainingPhase.Saving, 0, 0));

        // The saved chain begins with the image encoder, so the model takes images directly.
        ITransformer deployable = imageTypes.Append(mapKey).Append(model);
        // The saved schema is taken from an image input row rather than the embedded rows, because
        // the saved chain starts at the image.
        var inputSchema = ml.Data.LoadFromEnumerable<FusedModelInput>(
            [ToInput(trainingImages[0], numericCount)], schema).Schema;
        ml.Model.Save(deployable, inputSchema, outputZipPath);
        return new ModelTrainer.TrainOutcome(
            metrics.MicroAccuracy,
            metrics.MacroAccuracy,
            metrics.LogLoss,
            metrics.ConfusionMatrix.GetFormattedConfusionTable());
    }

    /// <summary>
    /// Resizes each image to the network's input size and reads its RGB pixels unscaled.
    /// </summary>
    public static IEstimator<ITransformer> PixelInput(MLContext ml) =>
        ml.Transforms.ResizeImages("Resized", ImageSize, ImageSize, inputColumnName: "Image",
                                   resizing: ImageResizingEstimator.ResizingKind.Fill)
          .Append(ml.Transforms.ExtractPixels("Pixels", "Resized",
                                              orderOfExtraction: ImagePixelExtractingEstimator.ColorsOrder.ARGB,
                                              offsetImage: 0, scaleImage: 1f, outputAsFloatArray: true));

    /// <summary>
    /// How many times the filled numeric inputs are repeated in the feature vector, so that
    /// together they make up about a quarter of the embedding's length.
    /// </summary>
    public static int NumericRepeats(int embeddingSize, int numericCount) =>
        Math.Max(1, embeddingSize / (4 * Math.Max(1, numericCount)));

    /// <summary>
    /// Property names must match the column names used in the pipelines, "Embedding", "Numeric" and
    /// "Label".
    /// </summary>
    sealed class EmbeddedRow
    {
        public float[] Embedding { get; set; } = Array.Empty<float>();
        public float[] Numeric { get; set; } = Array.Empty<float>();
        public string Label { get; set; } = "";
    }

    sealed class EmbeddingOutput
    {
        public float[] Embedding { get; set; } = Array.Empty<float>();
    }

    /// <summary>
    /// Runs every image through the network in input order, so results stay paired with their
    /// labels.
    /// </summary>
    static List<EmbeddedRow> Embed(PredictionEngine<FusedModelInput, EmbeddingOutput> engine,
                                   IReadOnlyList<TrainingImage> images, int numericCount,
                                   int offset, int total,
                                   Action<TrainingProgress>? progressCallback,
                                   CancellationToken cancellationToken)
    {
        var embedded = new List<EmbeddedRow>(images.Count);
        for (var i = 0; i < images.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var input = ToInput(images[i], numericCount);
            try
            {
                embedded.Add(new EmbeddedRow
                {
                    Embedding = engine.Predict(input).Embedding.ToArray(),
                    Numeric   = input.Numeric,
                    Label     = images[i].Label
                });
            }
            finally { input.Image?.Dispose(); }
            progressCallback?.Invoke(new TrainingProgress(
                TrainingPhase.Bottleneck,
                offset + i + 1,
                total));
        }
        return embedded;
    }

    static FusedModelInput ToInput(TrainingImage image, int numericCount)
    {
        // Numeric values are kept only when there are exactly numericCount of them; otherwise
        // every value is NaN and is filled later.
        var numeric = image.Numeric is { Length: var n } values && n == numericCount
            ? values
            : Enumerable.Repeat(float.NaN, numericCount).ToArray();
        return new FusedModelInput
        {
            Image = MLImage.CreateFromStream(new MemoryStream(image.Png)),
            Numeric = numeric,
            Label = image.Label
        };
    }
}
