/*
 * Three thresholding modes, each tagged with StepChoice text; Fixed is zero.
 */
using Zalralix.ImageLab;

namespace Zalralix.Services.ImageLab.Steps;

public enum ThresholdMode
{
    [StepChoice("Fixed value")]
    Fixed,

    [StepChoice("Automatic (Otsu)")]
    Otsu,

    [StepChoice("Adaptive (local)")]
    Adaptive
}
