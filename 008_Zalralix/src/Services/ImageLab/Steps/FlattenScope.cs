/*
 * Three flatten scopes, each tagged with the StepChoice text that describes it.
 */
using Zalralix.ImageLab;

namespace Zalralix.Services.ImageLab.Steps;

public enum FlattenScope
{
    [StepChoice("Visible layers")]
    Visible,

    [StepChoice("All pixel layers")]
    All,

    [StepChoice("Everything below the active layer")]
    Below
}
