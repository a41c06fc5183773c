/*
 * Defines the LiteDB shapes for training. Hyperparameters and augmentation toggles nest inside a
 * configuration. A training record holds the metrics of one run plus a whole configuration
 * embedded inside it. Configurations and records share one id scheme: the _id is computed from the
 * string Identifier, which is also stored under "id". A record refers to its configuration both by
 * ConfigurationId and through the embedded copy.
 */
using LiteDB;

namespace Database.Lite.Entities;

/// <summary>
/// SDK-facing hyperparameters: plain values.
/// </summary>
public class TrainingHyperparametersLiteDto
{
    /// <summary>
    /// A new instance starts with learning rate 0.01, 100 epochs, batch size 32 and the given
    /// architecture string.
    /// </summary>
    [BsonField("learning_rate")]
    public double LearningRate { get; set; } = 0.01;

    [BsonField("epochs")]
    public int Epochs { get; set; } = 100;

    [BsonField("batch_size")]
    public int BatchSize { get; set; } = 32;

    [BsonField("architecture")]
    public string Architecture { get; set; } = "ResnetV250";
}

/// <summary>
/// SDK-facing augmentation toggles: plain booleans.
/// </summary>
public class TrainingAugmentationLiteDto
{
    /// <summary>
    /// The three noise toggles start off, while rotation and flip, contrast, brightness and combine
    /// start on.
    /// </summary>
    [BsonField("noise_low")]
    public bool NoiseLow { get; set; }

    [BsonField("noise_medium")]
    public bool NoiseMedium { get; set; }

    [BsonField("noise_high")]
    public bool NoiseHigh { get; set; }

    [BsonField("rotation_and_flip")]
    public bool RotationAndFlip { get; set; } = true;

    [BsonField("contrast")]
    public bool Contrast { get; set; } = true;

    [BsonField("brightness")]
    public bool Brightness { get; set; } = true;

    [BsonField("combine")]
    public bool Combine { get; set; } = true;
}

/// <summary>
/// SDK-facing training configuration, also embedded as the frozen snapshot of a
/// training record.
/// </summary>
public class TrainingConfigurationLiteDto
{
    [BsonId]
    public ObjectId ObjectId
    {
        // A null Identifier gives ObjectId.Empty as _id, and assigning Empty sets Identifier back
        // to null, so the two stay in step.
        get => Identifier != null ? new ObjectId(Identifier) : ObjectId.Empty;
        set => Identifier = value == ObjectId.Empty ? null : value.ToString();
    }

    [BsonField("id")]
    public string Identifier { get; set; }

    [BsonField("name")]
    public string Name { get; set; } = "";

    [BsonField("label_category_id")]
    public string LabelCategoryId { get; set; } = "";

    [BsonField("category_filters")]
    public Dictionary<string, List<string>> CategoryFilters { get; set; } = [];

    /// <summary>
    /// SplitMode starts at the enum's zero value, and ValidationFraction at 0.1.
    /// </summary>
    [BsonField("split_mode")]
    public Jalsavo.DataVault.Entities.Business.Training.TrainingSplitMode SplitMode { get; set; }

    [BsonField("validation_fraction")]
    public double ValidationFraction { get; set; } = 0.1;

    /// <summary>
    /// Both nested settings objects are created up front, so a freshly built configuration has both
    /// of them set.
    /// </summary>
    [BsonField("hyperparameters")]
    public TrainingHyperparametersLiteDto Hyperparameters { get; set; } = new();

    [BsonField("augmentation")]
    public TrainingAugmentationLiteDto Augmentation { get; set; } = new();

    [BsonField("created_at")]
    public DateTime CreatedAt { get; set; }

    [BsonField("last_trained_at")]
    public DateTime? LastTrainedAt { get; set; }

    /// <summary>
    /// Selected image sources (volume ids and/or <c>group:</c>/<c>label:</c>
    /// refs).
    /// </summary>
    [BsonField("image_source_ids")]
    public List<string> ImageSourceIds { get; set; } = [];

    /// <summary>
    /// Per-source recipe overrides: source/volume id -> recipe id.
    /// </summary>
    [BsonField("image_source_recipe_ids")]
    public Dictionary<string, string> ImageSourceRecipeIds { get; set; } = [];
}

/// <summary>
/// SDK-facing training record DTO, stored as LiteDB BSON document.
/// </summary>
public class TrainingRecordLiteDto
{
    [BsonId]
    public ObjectId ObjectId
    {
        // Works the same way as the configuration's computed _id: null and ObjectId.Empty stand
        // for each other.
        get => Identifier != null ? new ObjectId(Identifier) : ObjectId.Empty;
        set => Identifier = value == ObjectId.Empty ? null : value.ToString();
    }

    [BsonField("id")]
    public string Identifier { get; set; }

    /// <summary>
    /// ConfigurationId has no initializer and may be null, unlike ModelId, which starts as an empty
    /// string.
    /// </summary>
    [BsonField("configuration_id")]
    public string ConfigurationId { get; set; }

    [BsonField("model_id")]
    public string ModelId { get; set; } = "";

    [BsonField("version")]
    public int Version { get; set; }

    [BsonField("trained_at")]
    public DateTime TrainedAt { get; set; }

    [BsonField("duration_ticks")]
    public long DurationTicks { get; set; }

    [BsonField("micro_accuracy")]
    public double MicroAccuracy { get; set; }

    [BsonField("macro_accuracy")]
    public double MacroAccuracy { get; set; }

    [BsonField("log_loss")]
    public double LogLoss { get; set; }

    [BsonField("confusion_matrix")]
    public string ConfusionMatrix { get; set; } = "";

    [BsonField("label_counts")]
    public Dictionary<string, int> LabelCounts { get; set; } = [];

    [BsonField("training_image_count")]
    public int TrainingImageCount { get; set; }

    [BsonField("validation_image_count")]
    public int ValidationImageCount { get; set; }

    [BsonField("augmented_image_count")]
    public int AugmentedImageCount { get; set; }

    /// <summary>Frozen copy of the configuration at train time.</summary>
    [BsonField("configuration_snapshot")]
    public TrainingConfigurationLiteDto ConfigurationSnapshot { get; set; }
}
