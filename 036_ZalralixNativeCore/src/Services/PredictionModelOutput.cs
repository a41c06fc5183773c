/*
 * Holds a prediction result as a predicted label and an array of scores, both settable after
 * construction.
 */
namespace Zalralix.NativeCore.Services;

public class PredictionModelOutput
    {
        public string? PredictedLabel { get; set; }

        public float[]? Score { get; set; }
    }
