namespace Jalsavo.DataVault.Entities.Business.ImageLab;

/// <summary>
/// The kinds of result an image recipe can produce.
/// </summary>
public enum ImageRecipeResultKind
{
    /// <summary>
    /// A numeric result.
    /// </summary>
    Number,
    Text,
    /// <summary>
    /// An image result.
    /// </summary>
    Image,
}
