namespace Jalsavo.DataVault.Entities.Business.Categories;

/// <summary>
/// The intrinsic split keys of AI datasets: the enumerated instances of
/// the AI dataset category, not user-editable.
/// </summary>
public static class AiDatasetSplit
{
    /// <summary>
    /// Training data.
    /// </summary>
    public const string TrainingKey = "training";

    /// <summary>
    /// Validation data.
    /// </summary>
    public const string ValidationKey = "validation";

    /// <summary>
    /// Test data.
    /// </summary>
    public const string TestKey = "test";


    /// <summary>
    /// All split keys.
    /// </summary>
    public static readonly string[] Keys =
    [
        TrainingKey, ValidationKey, TestKey
    ];
}
