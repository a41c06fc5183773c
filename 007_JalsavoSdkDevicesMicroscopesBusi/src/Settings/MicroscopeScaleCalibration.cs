namespace Jalsavo.Sdk.Devices.Microscopes.Business.Settings;

/// <summary>
/// A named style of measurement scale - the mathematics of "how many micrometres is a pixel" -
/// with no knowledge of any particular instrument.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="MicrometresPerPixel"/> describes the image at <see cref="ReferenceWidth"/>;
/// <see cref="ScaleFor"/> converts it to the width being measured now.
/// </para>
/// <para>
/// The type is a record so record <c>with</c> expressions produce an edited copy of a scale.
/// </para>
/// </remarks>
public sealed record MicroscopeScaleCalibration
{
    /// <summary>The style's display name; unique within a settings value and the reference an instrument stores.</summary>
    public required string Name { get; init; }

    /// <summary>How many micrometres one pixel spans, measured at the resolution in <see cref="ReferenceWidth"/>.</summary>
    public required double MicrometresPerPixel { get; init; }

    /// <summary>When the value was established.</summary>
    public DateTimeOffset CalibratedAt { get; init; }

    /// <summary>
    /// The frame width, in pixels, <see cref="MicrometresPerPixel"/> was measured at. Needed to convert
    /// the value to when the instrument serves a different resolution.
    /// </summary>
    public int? ReferenceWidth { get; init; }

    /// <summary>The frame height, in pixels, at <see cref="ReferenceWidth"/> - informational.</summary>
    public int? ReferenceHeight { get; init; }

    /// <summary>Free notes, such as lens and magnification.</summary>
    public string? Notes { get; init; }

    /// <summary>
    /// The scale to apply when an image of the given <paramref name="width"/> in pixels is measured.
    /// </summary>
    /// <remarks>
    /// Falls back to <see cref="MicrometresPerPixel"/> unchanged when either width is unknown.
    /// </remarks>
    public double ScaleFor(int width)
    {
        // A smaller image at the same field of view spans more micrometres per pixel, so the scale
        // grows inversely with width: 0.5 at a reference width of 3840 becomes 0.5 * 3840 / 1920 =
        // 1.0 when measuring at 1920.
        if (ReferenceWidth is { } referenceWidth and > 0 && width > 0)
            return MicrometresPerPixel * referenceWidth / width;

        // A missing or non-positive width on either side would divide by zero or flip the sign, so
        // the stored value is returned as measured.
        return MicrometresPerPixel;
    }
}
