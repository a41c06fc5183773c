using Jalsavo.SolneLia.Business.Colour;

namespace Zalralix.Services.Analysis;

/// <summary>One fixed viewing condition CAM16 is evaluated under.</summary>
public sealed record Cam16Preset(
    string Id,
    string Name,
    double AdaptingLuminance,
    double BackgroundLuminance,
    Cam16Surround Surround,
    bool Discount)
{
    /// <summary>This preset in the white point being measured under.</summary>
    public Cam16ViewingConditions For((double X, double Y, double Z) white)
        => new(white, AdaptingLuminance, BackgroundLuminance, Surround, Discount);
}
