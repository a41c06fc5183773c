using Zalralix.Services.Gloss;

namespace Zalralix.Services;

public static class AiImageSources
{
    // Image/modality values the bridge accepts, each with the wording used in the
    // model's source picker:
    //   HSI_IMAGE           -> "Colour Image"
    //   Img0001             -> "Sample Image"
    //   Img0003             -> "Scratch Image"
    //   Img0005             -> "Cross-Cut"
    //   Img0008             -> "Surface"
    //   Img0009             -> "Grain Image"
    //   Img0012             -> "Features"
    //   Img0013             -> "Waviness"
    //   Img0014             -> "Spot Image"
    //   ImgL0001            -> "LED Image"
    // Plus the heightmap prediction sources (see HeightmapPredictionSource), and
    // composites of any of these (see CompositeImageSource).
    public static readonly (string Id, string Label)[] Options =
    [
        .. HeightmapPredictionSource.KnownSources,
        ("Img0001", "Sample Image"),
        ("Img0008", "Surface"),
        ("Img0009", "Grain Image"),
        ("Img0014", "Spot Image"),
        ("ImgL0001", "LED Image"),
        ("Img0005", "Cross-Cut"),
        ("Img0003", "Scratch Image"),
        ("Img0013", "Waviness"),
        ("Img0012", "Features"),
        ("HSI_IMAGE", "Colour Image"),
    ];

    /// <summary>
    /// Built once from Options, so it follows the same order, with heightmap sources first.
    /// </summary>
    public static readonly string[] OptionIds = Options.Select(option => option.Id).ToArray();

    public static string Label(string sourceId) => Label(sourceId, label => label);

    /// <summary>
    /// The sample picker's label for a source id, translated via the supplied function (e.g. the
    /// app `Global` resource lookup, whose names match the English labels). Composite sources
    /// label each constituent, joined by “ + ”. Unknown ids are returned unchanged.
    /// </summary>
    public static string Label(string sourceId, Func<string, string> translate)
    {
        if (CompositeImageSource.IsComposite(sourceId))
        {
            // Each part goes back through Label, so known parts are translated and unknown parts
            // stay as ids, e.g. "Img0008" plus "Img0003" gives "Surface + Scratch Image".
            return string.Join(" + ", CompositeImageSource.Parts(sourceId).Select(part => Label(part, translate)));
        }
        // On no match FirstOrDefault yields a default tuple whose Label is null, which is how
        // unknown ids are detected.
        string? label = Options.FirstOrDefault(option => option.Id == sourceId).Label;
        // Only known labels go through translate, so the translator is always given an English
        // label and never a raw id.
        return label != null ? translate(label) : sourceId;
    }
}
