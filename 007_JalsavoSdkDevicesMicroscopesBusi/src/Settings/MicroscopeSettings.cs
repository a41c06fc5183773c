using System.Text.Json.Serialization;

using Jalsavo.Sdk.Devices.Microscopes.Business.Cameras;

namespace Jalsavo.Sdk.Devices.Microscopes.Business.Settings;

/// <summary>
/// A strongly-typed, <i>serializable</i> set of user preferences for a microscope.
/// </summary>
/// <remarks>
/// <para>
/// This is what a <see cref="MicroscopeSettingsStore"/> holds per device. Alongside the capture
/// preferences it keeps the named measurement scales: the number of micrometres per pixel changes
/// with magnification and lens choice.
/// </para>
/// <para>
/// A record (rather than a class) is used deliberately: <see cref="ImageOrientation"/> is itself a
/// record, and the record <c>with</c> expression gives a convenient, non-destructive way to tweak a
/// field or two when building up the settings to save.
/// </para>
/// </remarks>
public sealed record MicroscopeSettings
{
    /// <summary>The remembered capture width, in pixels - <c>null</c> leaves the camera on its default.</summary>
    public int? Width { get; init; }

    /// <summary>The remembered capture height, in pixels - <c>null</c> leaves the camera on its default.</summary>
    public int? Height { get; init; }

    /// <summary>
    /// The remembered output subtype. <see langword="null"/> leaves the camera on its current subtype.
    /// </summary>
    public string? Subtype { get; init; }

    /// <summary>Mirroring (flip/mirror) for the captured image.</summary>
    public ImageOrientation Orientation { get; init; } = new();

    /// <summary>
    /// Per-device camera image controls (brightness, white balance, exposure, ...) keyed on the
    /// control's <c>Key</c>.
    /// </summary>
    public List<CameraControlSetting> Controls { get; init; } = [];

    /// <summary>
    /// Named measurement styles.
    /// </summary>
    public List<MicroscopeScaleCalibration> Scales { get; init; } = [];

    /// <summary>The name of the selected style, if any.</summary>
    public string? ActiveScaleName { get; init; }

    /// <summary>The calibration whose name matches <paramref name="name"/>, or <see langword="null"/>.</summary>
    public MicroscopeScaleCalibration? FindScale(string? name)
        => name is null
            ? null
            : Scales.FirstOrDefault(scale => string.Equals(scale.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The calibration named by <see cref="ActiveScaleName"/>, or <see langword="null"/> when there is none.
    /// </summary>
    [JsonIgnore]
    public MicroscopeScaleCalibration? ActiveScale => FindScale(ActiveScaleName);

    /// <summary>
    /// Returns a copy with <paramref name="scale"/> added, or replacing the existing style of the same
    /// name. The edited style becomes the selected one when none is selected yet.
    /// </summary>
    public MicroscopeSettings WithScale(MicroscopeScaleCalibration scale)
        => this with
        {
            Scales = Scales.Where(existing => !string.Equals(existing.Name, scale.Name, StringComparison.OrdinalIgnoreCase))
                .Append(scale).OrderBy(existing => existing.Name, StringComparer.OrdinalIgnoreCase).ToList(),
            ActiveScaleName = ActiveScaleName ?? scale.Name,
        };

    /// <summary>
    /// Returns a copy with <paramref name="setting"/> added, or replacing the existing setting that
    /// targets the same control, so remembered controls end up with
    /// one entry per control rather than accumulating duplicates.
    /// </summary>
    public MicroscopeSettings WithControl(CameraControlSetting setting)
        => this with
        {
            Controls = Controls
                .Where(existing => !string.Equals(existing.Key, setting.Key, StringComparison.OrdinalIgnoreCase))
                .Append(setting)
                .ToList()
        };
}
