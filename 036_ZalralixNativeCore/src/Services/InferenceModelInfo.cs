/*
 * Holds a model's label array and a flag telling whether those labels are numeric.
 */
namespace Zalralix.NativeCore.Services;

public record InferenceModelInfo(string[] Labels, bool HasNumericLabels);
