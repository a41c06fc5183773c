using Jalsavo.AppearanceElements.Porters.Devices.Spectrometers;

namespace Zalralix.Services;

/// <summary>
/// What a spectrometer file being brought in is worth asking about.
/// </summary>
public record SpectrumQuantityContext(
    string FileName,
    string? Format,
    SpectrumQuantity Suggested,
    bool? Referenced,
    int Count,
    bool InBatch);

/// <summary>
/// ForAllOfFormat says whether the chosen quantity applies to every file of the same format.
/// </summary>
public record SpectrumQuantityAnswer(SpectrumQuantity Quantity, bool ForAllOfFormat);
