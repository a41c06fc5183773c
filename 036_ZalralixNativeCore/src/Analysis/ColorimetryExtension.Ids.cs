/*
 * Holds identifying constants of the colorimetry extension. The id and metric prefix come from the
 * services' colour types, so both sides share the same strings.
 */
using Zalralix.Services;
using Zalralix.Services.Analysis;

namespace Zalralix.NativeCore.Analysis;

public sealed partial class ColorimetryExtension
{
    public const string ExtensionId = ColourConditionsSettings.ExtensionId;

    public const string Category = "colour";

    public const string MetricIdPrefix = MeasuredColour.MetricIdPrefix;

    public const string Standard = "CIE 015:2018";

    private const string CalculationMethod = "Integrated over the spectrum's wavelengths with the illuminant and observer tables";
}
