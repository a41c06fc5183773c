// Stand-in for Microsoft.ML.Vision (not served): the catalog entry that creates the image classification trainer.
using Microsoft.ML.Vision;

namespace Microsoft.ML;

public static class VisionCatalog
{
    public static ImageClassificationTrainer ImageClassification(
        this MulticlassClassificationCatalog.MulticlassClassificationTrainers catalog,
        ImageClassificationTrainer.Options options) => new(options);
}
