/*
 * Settings objects for a model training run: hyperparameters, image augmentation switches, and the
 * configuration that groups them with label, image source and split choices. TrainingConfiguration
 * creates its own default hyperparameter and augmentation objects, so both start non-null.
 */
namespace Jalsavo.DataVault.Entities.Business.Training;

public class TrainingHyperparameters
{
    /// <summary>
    /// Lists the allowed architecture names; DefaultArchitecture is one of them, but nothing here
    /// checks Architecture against this list.
    /// </summary>
    public static readonly string[] Architectures =
    {
        "ResnetV250",
        "ResnetV2101",
        "InceptionV3",
        "MobilenetV2"
    };

    public const string DefaultArchitecture = "ResnetV250";

    public double LearningRate { get; set; } = 0.01;

    public int Epochs { get; set; } = 100;

    public int BatchSize { get; set; } = 32;

    public string Architecture { get; set; } = DefaultArchitecture;
}

public class TrainingAugmentation
{
    public bool RotationAndFlip { get; set; } = true;

    public bool Contrast { get; set; } = true;

    public bool Brightness { get; set; } = true;

    public bool NoiseLow { get; set; }

    public bool NoiseMedium { get; set; }

    public bool NoiseHigh { get; set; }

    public bool Combine { get; set; } = true;

    /// <summary>
    /// Combine is left out, so turning off the six individual options yields false even while
    /// Combine stays true.
    /// </summary>
    public bool AnyEnabled =>
        RotationAndFlip || Contrast || Brightness || NoiseLow || NoiseMedium || NoiseHigh;
}

public class TrainingConfiguration
{
    public string? Identifier { get; set; }

    public string Name { get; set; } = "";

    public string LabelCategoryId { get; set; } = "";

    public Dictionary<string, List<string>> CategoryFilters { get; set; } = new();

    public List<string> ImageSourceIds { get; set; } = new();

    public Dictionary<string, string> ImageSourceRecipeIds { get; set; } = new();

    public TrainingSplitMode SplitMode { get; set; }

    /// <summary>
    /// Defaults to 0.1; nothing here checks its range.
    /// </summary>
    public double ValidationFraction { get; set; } = 0.1;

    public TrainingHyperparameters Hyperparameters { get; set; } = new();

    public TrainingAugmentation Augmentation { get; set; } = new();

    public DateTime CreatedAt { get; set; }

    public DateTime? LastTrainedAt { get; set; }
}
