/*
 * Compiles user C# source with the Roslyn scripting API against an ImageLabScriptContext globals
 * object and runs it once per image. Execute fetches the compiled script from a process-wide cache
 * keyed by source text, fills the globals from the step context, and blocks until the script
 * finishes. The script reads and may replace Image and queues metrics and warnings through Report
 * and Warn. Only after the run are the final image written back and the queued entries forwarded
 * to the context. Validate uses the same script options and diagnostic format, so editor errors
 * read like run-time ones.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using OpenCvSharp;
using Jalsavo.SolneLia.Business;
using Zalralix.ImageLab;

namespace Zalralix.Services.ImageLab.Steps;

/// <summary>
/// Globals handed to a <see cref="CSharpScriptStep"/> script.
/// </summary>
public sealed class ImageLabScriptContext
{
    /// <summary>The working image, BGR. Assigning a new Mat (e.g. a BGRA one) replaces the layer.</summary>
    public Mat Image { get; set; } = null!;

    /// <summary>The heightmap values when the input is a surface scan, otherwise null.</summary>
    public float[]? RawValues { get; init; }

    /// <summary>Image width in pixels.</summary>
    public int Width { get; init; }

    /// <summary>Image height in pixels.</summary>
    public int Height { get; init; }

    /// <summary>Millimetres per pixel along X, or null when uncalibrated.</summary>
    public double? MillimetersPerPixelX { get; init; }

    /// <summary>Millimetres per pixel along Y, or null when uncalibrated.</summary>
    public double? MillimetersPerPixelY { get; init; }

    /// <summary>Adds a numeric result metric to the run.</summary>
    public void Report(string id, string label, double value, string? unit = null)
    {
        // The prefix keeps script metric ids apart from built-in ones: Report("mean", ...) is
        // stored as "script.mean".
        Metrics.Add(new ImageLabMetric("script." + id, label, value, unit));
    }

    /// <summary>Adds a warning to the run.</summary>
    public void Warn(string message) => Warnings.Add(message);

    /// <summary>
    /// Metrics and warnings are buffered here during the run and copied into the step context by
    /// Execute afterwards.
    /// </summary>
    internal List<ImageLabMetric> Metrics { get; } = [];
    internal List<string> Warnings { get; } = [];
}

/// <summary>Runs a user-written C# script over the working image.</summary>
public class CSharpScriptStep : ImageLabStep
{
    public const string StepTypeId = "csharp-script";
    public const string ScriptEditorKey = "script";

    /// <summary>
    /// Cap on distinct cached sources; reaching it with a new source clears the whole cache rather
    /// than evicting one entry.
    /// </summary>
    private const int MaxCachedScripts = 64;

    /// <summary>Starter script shown when a new script step is added.</summary>
    public static readonly string DefaultCode = """
        // The script runs once per image. Globals:
        //   Image                       - OpenCvSharp Mat (BGR working image); assign to replace it
        //   RawValues                   - float[] heightmap values, or null for photos
        //   Width, Height               - image size in pixels
        //   MillimetersPerPixelX/Y      - physical calibration, or null
        //   Report(id, label, value, unit) - add a result metric
        //   Warn(message)               - add a warning
        // Full OpenCvSharp (Cv2.*) and BrariVioCalculations APIs are available.
        // Transparency: assign a 4-channel BGRA Mat (CV_8UC4) to Image; the 4th channel is opacity
        // (0 = transparent, 255 = opaque). Example — make pixels darker than 30% fully transparent:
        //   var bgra = new Mat(); Cv2.CvtColor(Image, bgra, ColorConversionCodes.BGR2BGRA);
        //   var gray = new Mat(); Cv2.CvtColor(Image, gray, ColorConversionCodes.BGR2GRAY);
        //   var mask = new Mat(); Cv2.Threshold(gray, mask, 255 * 0.30, 255, ThresholdTypes.Binary);
        //   bgra.SetTo(new Scalar(0, 0, 0, 0), ~mask); Image = bgra;
        //   gray.Dispose(); mask.Dispose();
        // Note: top-level "using var x = ..." parses as a using directive in scripts —
        // use "using (var x = ...) { }" blocks or call Dispose() explicitly.
        // Note: OpenCV size-changing ops need a SEPARATE destination Mat. Resizing in place —
        // Cv2.Resize(Image, Image, ...) or Cv2.PyrDown(Image, Image) — is undefined behaviour in
        // OpenCV and crashes. Write to a new Mat and assign it back:
        //   var small = new Mat(); Cv2.Resize(Image, small, new Size(Width / 2, Height / 2)); Image = small;

        var gray = new Mat();
        Cv2.CvtColor(Image, gray, ColorConversionCodes.BGR2GRAY);
        Cv2.MeanStdDev(gray, out var mean, out var std);
        gray.Dispose();

        Report("mean", "Mean gray", mean.Val0);
        Report("std", "Std deviation", std.Val0);
        """;

    /// <summary>
    /// Shared by every instance and keyed by the exact source text, so any edit, even to
    /// whitespace, compiles a new entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Script<object?>> CompiledScripts = new();

    public override string TypeId => StepTypeId;
    public override string DisplayName => "C# script";
    public override string Icon => "code";
    public override bool IsSupported => OperatingSystem.IsWindows();

    [StepParameter("Script", Editor = StepParameterEditor.Custom, CustomEditor = ScriptEditorKey)]
    public string Code { get; set; } = DefaultCode;

    public override void Execute(StepContext context)
    {
        // Compilation happens before the input image is fetched, so a script with errors fails
        // without loading the image.
        var script = GetOrCompile(Code);
        // The using declaration disposes the original input Mat when Execute ends, whether or not
        // the script replaced Image.
        using var image = context.InputMat();
        var globals = new ImageLabScriptContext
        {
            Image = image,
            RawValues = context.InputValues,
            Width = context.Width,
            Height = context.Height,
            MillimetersPerPixelX = context.MillimetersPerPixelX,
            MillimetersPerPixelY = context.MillimetersPerPixelY,
        };

        try
        {
            // The asynchronous run is waited on synchronously because Execute is void; the step's
            // cancellation token is passed in, and runtime exceptions thrown by the script
            // propagate unchanged.
            script.RunAsync(globals, context.CancellationToken).GetAwaiter().GetResult();
        }
        catch (CompilationErrorException exception)
        {
            // Compile errors are joined into one message, with one formatted diagnostic per line.
            throw new InvalidOperationException(string.Join("\n", exception.Diagnostics.Select(FormatDiagnostic)));
        }

        var result = globals.Image;
        context.SetMat(result);
        // If the script assigned a different Mat, that Mat is disposed here after SetMat; if Image
        // was left unchanged, the using declaration disposes it instead.
        if (!ReferenceEquals(result, image))
        {
            result.Dispose();
        }

        // Metrics and warnings reach the context only after the run returns, so a script that
        // throws reports none of them.
        foreach (var metric in globals.Metrics)
        {
            context.Report(metric);
        }

        foreach (var warning in globals.Warnings)
        {
            context.Warn(warning);
        }
    }

    /// <summary>Compiles <paramref name="code"/>, returning one entry per compilation error (empty when it compiles).</summary>
    public static List<string> Validate(string code)
    {
        try
        {
            // Only Error-severity diagnostics are returned, so warnings do not make a script
            // invalid.
            return CreateScript(code)
                .Compile()
                .Where(diagnostic => diagnostic.Severity == Microsoft.CodeAnalysis.DiagnosticSeverity.Error)
                .Select(FormatDiagnostic)
                .ToList();
        }
        catch (Exception exception)
        {
            // Any failure while building or compiling comes back as a single-entry list instead of
            // being thrown.
            return [exception.Message];
        }
    }

    private static Script<object?> GetOrCompile(string code)
    {
        // Code that is already cached never triggers the clear, even at the cap.
        if (CompiledScripts.Count >= MaxCachedScripts && !CompiledScripts.ContainsKey(code))
        {
            CompiledScripts.Clear();
        }

        // ConcurrentDictionary.GetOrAdd may run the factory more than once when threads race on
        // the same new source, but only one result is stored.
        return CompiledScripts.GetOrAdd(code, source =>
        {
            var script = CreateScript(source);
            var errors = script.Compile()
                .Where(diagnostic => diagnostic.Severity == Microsoft.CodeAnalysis.DiagnosticSeverity.Error)
                .Select(FormatDiagnostic)
                .ToList();

            // Throwing from the factory means GetOrAdd stores nothing, so failing source is
            // compiled and rejected again on every run.
            if (errors.Count > 0)
            {
                CompiledScripts.TryRemove(source, out _);
                throw new InvalidOperationException(string.Join("\n", errors));
            }

            return script;
        });
    }

    private static Script<object?> CreateScript(string code)
    {
        // The references make OpenCvSharp, the calculation and imaging libraries, this assembly
        // and LINQ available, and the imports let scripts use their types without namespace
        // prefixes.
        var options = ScriptOptions.Default
            .WithReferences(
                typeof(Mat).Assembly,
                typeof(SurfaceCalculations).Assembly,
                typeof(Jalsavo.SolneLia.Imaging.Business.ImagingMats).Assembly,
                typeof(ImageLabScriptContext).Assembly,
                typeof(Enumerable).Assembly)
            .WithImports(
                "System",
                "System.Linq",
                "System.Collections.Generic",
                "OpenCvSharp",
                "Jalsavo.SolneLia.Business",
                "Jalsavo.SolneLia.Business.Lustre",
                "Jalsavo.SolneLia.Imaging.Business");

        // globalsType exposes ImageLabScriptContext's public members as top-level names, which is
        // how a script reaches Image, Report and the rest.
        return CSharpScript.Create<object?>(code, options, globalsType: typeof(ImageLabScriptContext));
    }

    private static string FormatDiagnostic(Microsoft.CodeAnalysis.Diagnostic diagnostic)
    {
        var span = diagnostic.Location.GetLineSpan().StartLinePosition;
        // Roslyn positions are zero-based, so 1 is added to each: the first character of the third
        // line is shown as "(3,1): message".
        return $"({span.Line + 1},{span.Character + 1}): {diagnostic.GetMessage()}";
    }
}
