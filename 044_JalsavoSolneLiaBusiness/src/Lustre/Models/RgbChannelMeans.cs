/*
 * An immutable value type holding the red, green and blue channel means as doubles.
 */
namespace Jalsavo.SolneLia.Business.Lustre.Models
{
    public readonly record struct RgbChannelMeans(
        double MeanR,
        double MeanG,
        double MeanB);
}
