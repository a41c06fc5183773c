/*
 * Lists five topography bands; Original is the default zero value.
 */
namespace Zalralix.Services.Gloss;

public enum TopographyBand
{
    Original,
    Waviness,
    Roughness,
    Base,
    Fine
}
