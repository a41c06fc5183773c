using Zalralix.Services.Analysis;

namespace Zalralix.NativeCore.Analysis;

public sealed partial class ColourDifferenceExtension
{
    public const string ExtensionId = ColourDifferenceIds.ExtensionId;

    public const string Category = "colour";

    public const string MetricIdPrefix = ColourDifferenceIds.MetricIdPrefix;

    /// <summary>The weights of lightness and chroma in ΔE CMC (l:c).</summary>
    private sealed class Settings
    {
        public double CmcL { get; set; } = 2.0;
        public double CmcC { get; set; } = 1.0;
    }
}
