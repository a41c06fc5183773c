using System.Globalization;
using System.Text.Json;

using Jalsavo.SeltaVex.Logger;
using Jalsavo.SolneLia.Business.Colour;
using Jalsavo.Sdk.Devices;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.Sdk.Devices.HunterLab.Business.Errors;

namespace Jalsavo.Sdk.Devices.HunterLab.Business;

/// <summary>
/// Verification of the certified value of the green tile, which closes a
/// standardization. The measured reflectance is turned into colorimetric values at
/// the conditions of the certified value and compared, component by component,
/// with the certificate within a tolerance passed as a parameter of the operation.
/// A failed verification is reported as an exception carrying the comparison.
/// </summary>
internal static class GreenTileVerification
{
    /// <summary>Which of the partial operations this procedure is, inside the module.</summary>
    public const string CalibrationKey = "green";

    /// <summary>
    /// Default tolerance: permitted deviation of each of X, Y, Z from the value of
    /// the certificate.
    /// </summary>
    public const double DefaultTolerance = 0.3;

    /// <summary>
    /// Conditions of the comparison: those of the certified value, D65/10.
    /// </summary>
    public static ColourConditions Conditions { get; } = new ColourConditions("D65", 10);

    /// <summary>The parameters of the operation; <see cref="ParseReference"/> and <see cref="Evaluate"/> consume them.</summary>
    public static IEnumerable<DeviceOperationParameterDefinition> ParameterDefinitions =>
    [
        new DeviceOperationParameterDefinition {
            // The certified values are expected at D65/10 on the scale where the perfect white has
            // Y = 100; values at other conditions or scales would be compared against a
            // measurement they do not match.
            Key = "x", Type = DeviceOperationParameterTypes.NUMBER,
            Description = "Certified X (D65/10) of the green tile; Y of the perfect white = 100." },
        new DeviceOperationParameterDefinition {
            Key = "y", Type = DeviceOperationParameterTypes.NUMBER,
            Description = "Certified Y of the green tile." },
        new DeviceOperationParameterDefinition {
            Key = "z", Type = DeviceOperationParameterTypes.NUMBER,
            Description = "Certified Z of the green tile." },
        new DeviceOperationParameterDefinition {
            Key = "tolerance", Type = DeviceOperationParameterTypes.NUMBER,
            Description = "Permitted deviation of each of X, Y, Z from the certified value. Default: ±0.3." }
    ];

    /// <summary>
    /// Builds the reference of the verification from the parameters `x`, `y`, `z`
    /// and, optionally, `tolerance`. Malformed, missing or non-positive values become
    /// <see cref="ColorFlexErrorCodes.E115InvalidVerificationReference"/>, so an
    /// impossible comparison is never measured.
    /// </summary>
    /// <param name="parameters">The parameters received by <c>CalibrateDevice</c>.</param>
    /// <returns>The reference of the verification.</returns>
    public static GreenTileReference ParseReference(IEnumerable<DeviceOperationParameter>? parameters)
    {
        // Keys are grouped without regard to case, and the last occurrence wins, so "X" and "x"
        // are the same parameter and a repeated key overrides the earlier one. A null parameter
        // list becomes empty and then fails as a missing "x".
        var values = (parameters ?? [])
            .GroupBy(parameter => parameter.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last().Value, StringComparer.OrdinalIgnoreCase);

        double x = RequireNumber(values, "x");
        double y = RequireNumber(values, "y");
        double z = RequireNumber(values, "z");
        // An absent or null "tolerance" falls back to the default, but a present value that is not
        // a number is rejected rather than defaulted.
        double tolerance = values.GetValueOrDefault("tolerance") is null
            ? DefaultTolerance : RequireNumber(values, "tolerance");

        // Checked only after all three numbers are parsed, so a missing or malformed value is
        // reported before a sign problem.
        if (x <= 0 || y <= 0 || z <= 0)
            throw Invalid("The certified X, Y and Z must be positive.");
        // A zero tolerance would demand an exact floating-point match, which a real reading would
        // almost never meet.
        if (tolerance <= 0)
            throw Invalid($"The parameter \"tolerance\" must be positive.");

        return new GreenTileReference(x, y, z, tolerance);
    }

    /// <summary>
    /// Compares a verification reading with the reference at <see cref="Conditions"/>:
    /// the colorimetric values of the spectrum are computed and set against the
    /// certified ones.
    /// </summary>
    /// <param name="reference">The certified reference.</param>
    /// <param name="reflectance">Spectral distribution (reflectance percentages).</param>
    /// <param name="wavelengths">Wavelengths of that distribution, in nm.</param>
    /// <returns>The evaluated result.</returns>
    public static GreenTileResult Evaluate(GreenTileReference reference,
        IReadOnlyList<double> reflectance, IReadOnlyList<double> wavelengths)
    {
        // The colorimetric chain is built for the wavelengths of this reading at D65/10; a null
        // means the tables cannot support those conditions, which is a fault of the environment
        // rather than of the parameters, hence not E115.
        var chain = SpectralColorimetry.For(wavelengths, Conditions)
            ?? throw new InvalidOperationException("The CIE tables lack D65.");

        // Measured XYZ is at the same scale as the certificate, where Y of the perfect white is
        // 100, so the deltas are comparable directly.
        return new GreenTileResult(
            Reference: reference,
            Measured: chain.Xyz(reflectance));
    }

    /// <summary>
    /// Closes the verification before returning control: a failure is notified as an
    /// exception carrying the comparison.
    /// </summary>
    /// <param name="result">The result of <see cref="Evaluate"/>.</param>
    /// <param name="serialNumber">Serial of the unit, for the diagnostic thread.</param>
    /// <returns>The result of the partial operation.</returns>
    public static CalibrationResult Conclude(GreenTileResult result, string serialNumber)
    {
        // Passing requires all three components within tolerance; for example with tolerance 0.3,
        // deltas of +0.25, -0.30 and +0.10 pass, while +0.31 on any one fails.
        if (result.Passed)
        {
            RLog.Info("ColorFlex {Serial}: green tile verification passed, {Result}.",
                serialNumber, result.Describe());
            return new CalibrationResult { Details = result.Details };
        }

        // The failure is logged before throwing so the diagnostic record exists even if the caller
        // swallows the exception.
        RLog.Warning("ColorFlex {Serial}: green tile verification failed, {Result}.",
            serialNumber, result.Describe());
        var failure = new DeviceCalibrationException(ColorFlexErrorCodes.E116VerificationOutOfTolerance,
            $"The green tile is out of tolerance: {result.Describe()}. "
            + "Check that the green tile is on the port and clean, standardize again and retry.",
            ExceptionCategory.CalibrationFailure);

        // The same comparison details returned on success are attached to the exception data, so
        // callers can inspect a failure without parsing the message.
        foreach (var (key, value) in result.Details)
            failure.Data[key] = value;

        throw failure;
    }

    private static double RequireNumber(Dictionary<string, object?> values, string key)
    {
        if (!values.TryGetValue(key, out object? value) || value is null)
            throw Invalid($"The parameter \"{key}\" is required: take it from the certificate of the green tile.");

        // Accepts CLR numeric types, invariant-culture strings and JSON numbers or strings, since
        // parameters may arrive already deserialized or as raw JsonElement. Anything else becomes
        // NaN, so it is rejected by the finiteness check below instead of by a separate branch.
        double number = value switch
        {
            double d => d,
            float or decimal or int or long or short or byte or sbyte or ushort or uint or ulong
                => Convert.ToDouble(value, CultureInfo.InvariantCulture),
            string text when double.TryParse(text, NumberStyles.Float,
                CultureInfo.InvariantCulture, out double parsed) => parsed,
            JsonElement { ValueKind: JsonValueKind.Number } element when element.TryGetDouble(out double parsed) => parsed,
            JsonElement { ValueKind: JsonValueKind.String } element
                when double.TryParse(element.GetString(), NumberStyles.Float,
                     CultureInfo.InvariantCulture, out double parsed) => parsed,
            _ => double.NaN
        };

        // Also rejects "NaN" and "Infinity" text, which double.TryParse accepts, and integer-typed
        // values never reach this as non-finite.
        if (!double.IsFinite(number))
            throw Invalid($"The parameter \"{key}\" must be a number, but was \"{value}\".");

        return number;
    }

    /// <summary>
    /// Every parameter problem carries E115 and a ValidationFailure category, and its message
    /// states that nothing was measured, which holds because ParseReference is meant to run before
    /// any reading.
    /// </summary>
    private static DeviceCalibrationException Invalid(string message)
        => new(ColorFlexErrorCodes.E115InvalidVerificationReference,
            $"{message} Nothing was measured.",
            ExceptionCategory.ValidationFailure);
}

/// <summary>
/// The result of a verification: the measured colour set against the certified
/// reference.
/// </summary>
/// <param name="Reference">The certified reference.</param>
/// <param name="Measured">The measured XYZ.</param>
internal sealed record GreenTileResult(GreenTileReference Reference, (double X, double Y, double Z) Measured)
{
    /// <summary>Difference along X between the measured value and the certified one.</summary>
    public double DeltaX => Measured.X - Reference.X;

    /// <summary>Difference along Y between the measured value and the certified one.</summary>
    public double DeltaY => Measured.Y - Reference.Y;

    /// <summary>Difference along Z between the measured value and the certified one.</summary>
    public double DeltaZ => Measured.Z - Reference.Z;

    /// <summary>
    /// Whether the verification passes: each component deviates no more than the
    /// tolerance.
    /// </summary>
    public bool Passed => Math.Abs(DeltaX) <= Reference.Tolerance
        && Math.Abs(DeltaY) <= Reference.Tolerance
        && Math.Abs(DeltaZ) <= Reference.Tolerance;

    /// <summary>What a failure carries and what the log shows: the comparison.</summary>
    public IReadOnlyDictionary<string, object?> Details => new Dictionary<string, object?>
    {
        ["conditions"] = ColorFlexMeasurementConverter.ConditionKey(GreenTileVerification.Conditions),
        ["tolerance"] = Reference.Tolerance,
        ["measuredX"] = Math.Round(Measured.X, 4),
        ["measuredY"] = Math.Round(Measured.Y, 4),
        ["measuredZ"] = Math.Round(Measured.Z, 4),
        ["referenceX"] = Reference.X,
        ["referenceY"] = Reference.Y,
        ["referenceZ"] = Reference.Z,
        ["deltaX"] = Math.Round(DeltaX, 4),
        ["deltaY"] = Math.Round(DeltaY, 4),
        ["deltaZ"] = Math.Round(DeltaZ, 4),
        ["passed"] = Passed
    };

    /// <summary>Human summary of what the comparison found.</summary>
    public string Describe()
        => string.Create(CultureInfo.InvariantCulture,
            $"ΔX {DeltaX:+0.00;-0.00} ΔY {DeltaY:+0.00;-0.00} ΔZ {DeltaZ:+0.00;-0.00} "
        + $"(tolerance ±{Reference.Tolerance:0.00}, {ColorFlexMeasurementConverter.ConditionKey(GreenTileVerification.Conditions)}); "
        + $"measured X {Measured.X:0.00} Y {Measured.Y:0.00} Z {Measured.Z:0.00}, "
        + $"reference X {Reference.X:0.00} Y {Reference.Y:0.00} Z {Reference.Z:0.00}");
}
