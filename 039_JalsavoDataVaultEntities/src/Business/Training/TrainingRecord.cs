/*
 * Outcome of one training run: accuracy and loss metrics, image counts, the resulting model id,
 * and an optional copy of the configuration used.
 */
namespace Jalsavo.DataVault.Entities.Business.Training;

public class TrainingRecord
{
    public string? Identifier { get; set; }

    /// <summary>
    /// Has no default, so it stays null until assigned, unlike ModelId and ConfusionMatrix.
    /// </summary>
    public string ConfigurationId { get; set; }

    public int Version { get; set; }

    public DateTime TrainedAt { get; set; }

    public TimeSpan Duration { get; set; }

    public double MicroAccuracy { get; set; }

    public double MacroAccuracy { get; set; }

    public double LogLoss { get; set; }

    public int TrainingImageCount { get; set; }

    public int ValidationImageCount { get; set; }

    public int AugmentedImageCount { get; set; }

    public string ModelId { get; set; } = "";

    public string ConfusionMatrix { get; set; } = "";

    public Dictionary<string, int> LabelCounts { get; set; } = new();

    public TrainingConfiguration? ConfigurationSnapshot { get; set; }
}
