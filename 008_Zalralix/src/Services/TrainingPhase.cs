/*
 * Seven training phases, from PreparingData to Registering, in declared order.
 */
namespace Zalralix.Services;

public enum TrainingPhase
{
    PreparingData,
    Augmenting,
    Bottleneck,
    Training,
    Evaluating,
    Saving,
    Registering
}
