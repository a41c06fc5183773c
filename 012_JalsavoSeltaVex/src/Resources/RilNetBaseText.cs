using System.Resources;

namespace Jalsavo.SeltaVex.Resources;

/// <summary>
/// The base library's own strings (RilNetBaseText.resx).
/// </summary>
public static class RilNetBaseText
{
    private static ResourceManager? resourceManager;

    /// <summary>
    /// The resource manager over RilNetBaseText.resx and its culture variants.
    /// </summary>
    public static ResourceManager ResourceManager =>
        resourceManager ??= new ResourceManager("Jalsavo.SeltaVex.Resources.RilNetBaseText", typeof(RilNetBaseText).Assembly);
}
