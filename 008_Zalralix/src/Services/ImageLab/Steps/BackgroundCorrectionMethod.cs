/*
 * Two background-correction choices, each tagged with StepChoice text.
 */
using Zalralix.ImageLab;

namespace Zalralix.Services.ImageLab.Steps;

public enum BackgroundCorrectionMethod
{
    [StepChoice("Shading (subtract)")]
    Subtract,

    [StepChoice("Flat-field (divide)")]
    Divide
}
