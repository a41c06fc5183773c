/*
 * Four morphology operations, each tagged with StepChoice text; Erode is the default zero value.
 */
using Zalralix.ImageLab;

namespace Zalralix.Services.ImageLab.Steps;

public enum MorphologyOperation
{
    [StepChoice("Erode")]
    Erode,

    [StepChoice("Dilate")]
    Dilate,

    [StepChoice("Open (remove noise)")]
    Open,

    [StepChoice("Close (fill gaps)")]
    Close
}
