namespace Jalsavo.DataVault.Entities.Business.Categories;

/// <summary>
/// Distinguishes the intent of a <see cref="Category"/>. The kind decides how
/// the UI presents the category and how operations such as AI training interpret
/// it, without removing the generic capability of the category record itself.
/// </summary>
public enum CategoryKind
{
    /// <summary>A user defined grouping category (the default).</summary>
    Standard = 0x00,

    /// <summary>
    /// A classification label, for example good, bad or scratched. Exactly one
    /// label is expected per measurement. An ordering value expresses a scale.
    /// </summary>
    ClassificationLabel = 0x01,

    /// <summary>
    /// Selects which measurements are used as an AI training or evaluation
    /// dataset. Measurements without this category are ignored by AI operations.
    /// </summary>
    AiDataset = 0x02,

    /// <summary>Names the services use for the same kinds.</summary>
    Category = Standard,
    Label = ClassificationLabel,
    Dataset = AiDataset
}
