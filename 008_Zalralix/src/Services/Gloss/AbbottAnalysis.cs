using static Jalsavo.SolneLia.Business.TopographyCalculations;

namespace Zalralix.Services.Gloss;

/// <summary>
/// The Abbott-Firestone curve plus its functional parameter set.
/// </summary>
public sealed record AbbottAnalysis(
    IReadOnlyList<GraphCoord> Curve,
    FunctionalParameters Parameters);
