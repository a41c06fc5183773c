/*
 * Builds augmented training images by re-rendering each original PNG under rotations, flips,
 * contrast and brightness factors and Gaussian noise levels. Augment turns the settings into one
 * value list per axis, where a single neutral entry means the axis is off, and passes them to one
 * of two generators. The combined generator walks every cross-product of the lists, while the
 * individual generator varies one axis at a time and keeps the others neutral. Both generators
 * send each variant through Apply. The single Random instance is drawn from in call order, so a
 * seeded instance and the same inputs give the same noise.
 */
using Jalsavo.DataVault.Entities.Business.Training;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Zalralix.NativeCore.Services.Training;

/// <summary>
/// Pure-function data augmentation for supervised training: expands each image by
/// synthetic copies of itself - rotation/flip, contrast and brightness scaling, and
/// additive Gaussian noise at three intensity levels.
/// </summary>
/// <remarks>
/// Every synthetic image is a new <see cref="TrainingImage"/> copied from the original
/// with only its image data replaced, so it keeps the original's
/// <see cref="TrainingImage.Label"/>.  The originals are never modified.
/// </remarks>
public static class TrainingAugmenter
{
    /// <summary>
    /// Synthesises augmented copies of <paramref name="originals"/> under
    /// <paramref name="settings"/>'s toggles.  Returns an empty list when nothing is
    /// enabled.
    /// </summary>
    /// <param name="progressCallback">Receives (done, total) after each completed synthetic image.</param>
    /// <param name="random">Injectable RNG (seeded in tests) for deterministic Gaussian-noise output.</param>
    public static List<TrainingImage> Augment(
        IReadOnlyList<TrainingImage> originals,
        TrainingAugmentation settings,
        Action<int, int>? progressCallback = null,
        CancellationToken cancellationToken = default,
        Random? random = null)
    {
        if (!settings.AnyEnabled)
        {
            // Nothing is enabled, so no image is decoded and the originals are not echoed back.
            return [];
        }

        // An unseeded generator is used when none is passed, so noise output then differs from run
        // to run.
        random ??= new Random();

        RotateMode[] rotations = settings.RotationAndFlip
            ? [RotateMode.None, RotateMode.Rotate90, RotateMode.Rotate180, RotateMode.Rotate270]
            : [RotateMode.None];
        FlipMode[] flips = settings.RotationAndFlip
            ? [FlipMode.None, FlipMode.Horizontal, FlipMode.Vertical]
            : [FlipMode.None];
        float[] contrasts = settings.Contrast ? [0.75f, 1.0f, 1.25f] : [1.0f];
        float[] brightnesses = settings.Brightness ? [0.75f, 1.0f, 1.25f] : [1.0f];
        List<float> noises = [];
        if (settings.NoiseLow) noises.Add(0.05f);
        if (settings.NoiseMedium) noises.Add(0.10f);
        if (settings.NoiseHigh) noises.Add(0.15f);
        // A lone 0f keeps the noise axis at one neutral step, so the loops still run once for
        // images without noise.
        if (noises.Count == 0) noises.Add(0f);

        // For rotation/flip plus contrast, Combine yields 4*3*3*1*1-1 = 35 images per original,
        // while the individual path yields 3+2+2 = 7.
        return settings.Combine
            ? AugmentMultiplicative(originals, rotations, flips, contrasts, brightnesses, noises, random, progressCallback, cancellationToken)
            : AugmentIndividual(originals, rotations, flips, contrasts, brightnesses, noises, random, progressCallback, cancellationToken);
    }

    private static List<TrainingImage> AugmentMultiplicative(
        IReadOnlyList<TrainingImage> originals,
        RotateMode[] rotations,
        FlipMode[] flips,
        float[] contrasts,
        float[] brightnesses,
        List<float> noises,
        Random random,
        Action<int, int>? progressCallback,
        CancellationToken cancellationToken)
    {
        // -1 removes the identity combination (no rotation, no flip, x1 contrast,
        // x1 brightness, no noise), which is skipped below.
        int productSize = rotations.Length * flips.Length * contrasts.Length * brightnesses.Length * noises.Count
                          - (noises.Contains(0f) ? 1 : 0);
        // This total is both the list capacity and the denominator passed to the progress
        // callback.
        int total = originals.Count * productSize;
        int done = 0;
        List<TrainingImage> result = new(total);

        foreach (TrainingImage original in originals)
        {
            // When any noise level is enabled the noise list has no 0f, so every combination
            // carries noise and none is skipped. With rotation/flip only, 12 combinations exist
            // and 11 are kept.
            foreach (RotateMode rotation in rotations)
            foreach (FlipMode flip in flips)
            foreach (float contrast in contrasts)
            foreach (float brightness in brightnesses)
            foreach (float noise in noises)
            {
                // Cancellation is checked before each image, so a cancel stops within one image's
                // work and throws instead of returning a partial list.
                cancellationToken.ThrowIfCancellationRequested();
                if (rotation is RotateMode.None && flip is FlipMode.None && contrast == 1.0f && brightness == 1.0f && noise == 0f)
                {
                    continue;
                }

                result.Add(Apply(original, rotation, flip, contrast, brightness, noise, random));
                progressCallback?.Invoke(++done, total);
            }
        }

        return result;
    }

    private static List<TrainingImage> AugmentIndividual(
        IReadOnlyList<TrainingImage> originals,
        RotateMode[] rotations,
        FlipMode[] flips,
        float[] contrasts,
        float[] brightnesses,
        List<float> noises,
        Random random,
        Action<int, int>? progressCallback,
        CancellationToken cancellationToken)
    {
        // Each axis adds only its non-neutral entries, for example three rotations, two flips and
        // one to three noise levels.
        int distinctNonIdentity = rotations.Where(rotation => rotation is not RotateMode.None).Count()
                                  + flips.Where(flip => flip is not FlipMode.None).Count()
                                  + contrasts.Where(contrast => contrast != 1.0f).Count()
                                  + brightnesses.Where(brightness => brightness != 1.0f).Count()
                                  + noises.Where(noise => noise != 0f).Count();
        int total = originals.Count * distinctNonIdentity;
        int done = 0;
        List<TrainingImage> result = new(total);

        foreach (TrainingImage original in originals)
        {
            foreach (RotateMode rotation in rotations.Where(rotation => rotation is not RotateMode.None))
            {
                cancellationToken.ThrowIfCancellationRequested();
                result.Add(Apply(original, rotation, FlipMode.None, 1.0f, 1.0f, 0f, random));
                progressCallback?.Invoke(++done, total);
            }

            foreach (FlipMode flip in flips.Where(flip => flip is not FlipMode.None))
            {
                cancellationToken.ThrowIfCancellationRequested();
                result.Add(Apply(original, RotateMode.None, flip, 1.0f, 1.0f, 0f, random));
                progressCallback?.Invoke(++done, total);
            }

            foreach (float contrast in contrasts.Where(contrast => contrast != 1.0f))
            {
                cancellationToken.ThrowIfCancellationRequested();
                result.Add(Apply(original, RotateMode.None, FlipMode.None, contrast, 1.0f, 0f, random));
                progressCallback?.Invoke(++done, total);
            }

            foreach (float brightness in brightnesses.Where(brightness => brightness != 1.0f))
            {
                cancellationToken.ThrowIfCancellationRequested();
                result.Add(Apply(original, RotateMode.None, FlipMode.None, 1.0f, brightness, 0f, random));
                progressCallback?.Invoke(++done, total);
            }

            foreach (float noise in noises.Where(noise => noise != 0f))
            {
                cancellationToken.ThrowIfCancellationRequested();
                result.Add(Apply(original, RotateMode.None, FlipMode.None, 1.0f, 1.0f, noise, random));
                progressCallback?.Invoke(++done, total);
            }
        }

        return result;
    }

    private static TrainingImage Apply(
        TrainingImage original,
        RotateMode rotation,
        FlipMode flip,
        float contrast,
        float brightness,
        float noiseIntensity,
        Random random)
    {
        using Image<Rgba32> image = Image.Load<Rgba32>(original.Png);
        // Neutral values such as RotateMode.None or a factor of 1.0 leave that step without
        // effect. The steps always run in this order: rotate, flip, contrast, brightness.
        image.Mutate(context => context.Rotate(rotation).Flip(flip).Contrast(contrast).Brightness(brightness));

        // Noise is added after the colour adjustments, so it is not scaled by them.
        if (noiseIntensity > 0f)
        {
            ApplyGaussianNoise(image, noiseIntensity, random);
        }

        using MemoryStream stream = new();
        // The result is re-encoded as PNG whatever the decoded source was, so every synthetic
        // image carries PNG bytes.
        image.Save(stream, new PngEncoder());
        // The record copy keeps every other property of the original, including its label and
        // measurement id.
        return original with { Png = stream.ToArray() };
    }

    private static void ApplyGaussianNoise(Image<Rgba32> image, float intensity, Random random)
    {
        image.ProcessPixelRows(accessor =>
        {
            for (int y = 0; y < accessor.Height; y++)
            {
                // Rows are edited in place through the accessor, and the changed pixel struct must
                // be written back or the edit is lost.
                Span<Rgba32> row = accessor.GetRowSpan(y);
                for (int x = 0; x < row.Length; x++)
                {
                    Rgba32 pixel = row[x];
                    // Only the colour channels get noise, and alpha stays as decoded.
                    pixel.R = NoisyChannel(pixel.R, intensity, random);
                    pixel.G = NoisyChannel(pixel.G, intensity, random);
                    pixel.B = NoisyChannel(pixel.B, intensity, random);
                    row[x] = pixel;
                }
            }
        });
    }

    /// <summary>
    /// The standard-normal sample is scaled to a fraction of the 0–255 range. For example, a value
    /// of 100 with sample 1.0 at intensity 0.10 gives 125.5, which the cast truncates to 125.
    /// Results outside the range are clamped first.
    /// </summary>
    private static byte NoisyChannel(byte value, float intensity, Random random) =>
        (byte)Math.Clamp(value + GaussianNoise(random) * intensity * 255f, 0f, 255f);

    /// <summary>Box-Muller standard normal sample from two uniform samples.</summary>
    private static float GaussianNoise(Random random)
    {
        // NextDouble returns values in [0, 1), so subtracting from 1 gives (0, 1] and keeps
        // Log(u1) finite.
        double u1 = 1.0 - random.NextDouble();
        double u2 = 1.0 - random.NextDouble();
        return (float)(Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Sin(2.0 * Math.PI * u2));
    }
}
