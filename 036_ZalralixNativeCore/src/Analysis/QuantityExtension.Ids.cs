/*
 * Holds the quantity extension's id as a fixed string.
 */
namespace Zalralix.NativeCore.Analysis;

public sealed partial class QuantityExtension
{
    public const string ExtensionId = "jalsavo.quantities";
}
