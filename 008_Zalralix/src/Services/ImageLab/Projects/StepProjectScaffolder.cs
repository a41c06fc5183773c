/*
 * Creates a new step package folder from a title and author, then fills it with seven text files.
 * It derives a lowercase hyphenated id and a PascalCase type name ending in "Step" from the title,
 * and picks a folder name that does not exist yet. Each file's text comes from a private template
 * method returning a raw interpolated string. Write normalises line endings and saves each file as
 * UTF-8 without a byte order mark. The project file points at the assemblies loaded in the running
 * process by their on-disk location, and the manifest and API text embed the current SDK version.
 * Create has to make the folder before any file is written.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using Zalralix.ImageLab;
using OpenCvSharp;
using Jalsavo.SolneLia.Business;
using Jalsavo.SolneLia.Imaging.Business;

namespace Zalralix.Services.ImageLab.Projects;

/// <summary>
/// Writes the file set of a new step package: a manifest, a starter step, a project file for
/// IDE navigation, and README.md / AGENTS.md describing the step API. The scaffolded project
/// is what the user opens in an IDE — compiled at runtime, no build step needed.
/// </summary>
public sealed class StepProjectScaffolder
{
    /// <summary>
    /// Full paths of the package folder, its .csproj and the starter step source, as Create wrote
    /// them. A caller can open them without working out the derived names again.
    /// </summary>
    public sealed record ScaffoldResult(
        string PackagePath,
        string ProjectFile,
        string StepFile);

    /// <summary>Creates the package under <paramref name="projectPath" />.</summary>
    public ScaffoldResult Create(string projectPath, string title, string author)
    {
        // The id is used in the manifest, in the generated step attribute and as the prefix of the
        // reported metric ids. For example, "Surface Pores" gives the id "surface-pores".
        var id = Slug(title);
        // Derived from the title separately from the id, so "Surface Pores" gives
        // "SurfacePoresStep". It names the class and both the .cs and .csproj files.
        var typeName = TypeName(title);
        // When the slug folder already exists, a numbered sibling is used, but the manifest id
        // stays the plain slug. So a folder "surface-pores-2" on disk still carries the id
        // "surface-pores".
        var folder = UniqueFolder(Path.Combine(projectPath, id));
        // File.WriteAllText does not create directories, so the folder has to exist before the
        // first Write below.
        Directory.CreateDirectory(folder);

        var manifestFile = Path.Combine(folder, "step.json");
        var stepFile = Path.Combine(folder, $"{typeName}.cs");
        var projectFile = Path.Combine(folder, $"{typeName}.csproj");

        // Each Write replaces any file of the same name. UniqueFolder chose a path with no
        // directory, so the set is written into a freshly created folder.
        Write(manifestFile, Manifest(id, title, author));
        Write(stepFile, Step(typeName, id, title));
        // Project takes no arguments: the .csproj content is the same for every package, and only
        // its file name differs.
        Write(projectFile, Project());
        // Makes the SDK namespace visible to every file in the package. This is why the starter
        // step can name MatTransformStep, StepParameter and StepContext without its own using
        // directive; OpenCvSharp is not included, so the template qualifies it fully.
        Write(Path.Combine(folder, "GlobalUsings.cs"), "global using Zalralix.ImageLab;\n");
        // Keeps out of version control the bin and obj folders that an IDE build of the .csproj
        // creates.
        Write(Path.Combine(folder, ".gitignore"), "bin/\nobj/\n");
        // AGENTS.md gets the full step API text and README.md the short workflow, and both use the
        // title as their heading.
        Write(Path.Combine(folder, "AGENTS.md"), Documentation(title));
        Write(Path.Combine(folder, "README.md"), Readme(title, typeName));

        // PackagePath is the folder that was actually created, which may carry a numeric suffix,
        // not simply projectPath joined with the slug.
        return new ScaffoldResult(folder, projectFile, stepFile);
    }

    /// <summary>
    /// Shared by every file Create writes, so all of them get the same encoding and line endings.
    /// </summary>
    private static void Write(string path, string content)
    {
        // ReplaceLineEndings turns each "\n" of the templates into Environment.NewLine, so the
        // files get the platform's line endings. UTF8Encoding(false) writes no byte order mark.
        File.WriteAllText(path, content.ReplaceLineEndings(), new UTF8Encoding(false));
    }

    private static string Manifest(string id, string title, string author)
    {
        // The double-dollar raw string treats only {{...}} as an interpolation, so the single JSON
        // braces stay literal. apiVersion records ImageLabSdkVersion.Current at the time the
        // package is created.
        return
            $$"""
            {
              "id": "{{id}}",
              "title": "{{JsonEncodedText.Encode(title)}}",
              "description": "",
              "author": "{{JsonEncodedText.Encode(author)}}",
              "version": "1.0.0",
              "apiVersion": "{{ImageLabSdkVersion.Current}}",
              "icon": "puzzle",
              "category": "Analysis",
              "tags": []
            }
            """ + "\n";
    }

    /// <summary>
    /// Emits the starter step source. The title appears twice: as is in the summary comment, and
    /// through CSharpString inside the Title attribute string, so that quotes and backslashes keep
    /// that literal valid.
    /// </summary>
    private static string Step(string typeName, string id, string title)
    {
        // In the generated Transform, Math.Max(1, KernelSize) | 1 forces a positive odd kernel, as
        // GaussianBlur needs: 4 becomes 5, 0 becomes 1, and 3 stays 3. The mean and deviation are
        // measured on a grey copy and reported under ids prefixed with the package id, such as
        // "surface-pores.mean".
        return
            $$"""
            namespace StepPackage;

            /// <summary>
            /// {{title}}: replace this with what the step does. Every public property carrying a
            /// [StepParameter] shows up in the Image Lab as an editor; the values are persisted in
            /// recipes automatically.
            /// </summary>
            [ImageLabStepInfo(Id = "{{id}}", Title = "{{CSharpString(title)}}", Icon = "puzzle", Category = "Analysis")]
            public sealed class {{typeName}} : MatTransformStep
            {
                [StepParameter("Blur kernel", Min = 1, Max = 31, Step = 2)]
                public int KernelSize { get; set; } = 3;

                [StepParameter("Report mean brightness")]
                public bool ReportMean { get; set; } = true;

                protected override void Transform(OpenCvSharp.Mat mat, StepContext context)
                {
                    var kernel = Math.Max(1, KernelSize) | 1;
                    OpenCvSharp.Cv2.GaussianBlur(mat, mat, new OpenCvSharp.Size(kernel, kernel), 0);

                    if (!ReportMean)
                    {
                        return;
                    }

                    using var gray = new OpenCvSharp.Mat();
                    if (mat.Channels() == 1)
                    {
                        mat.CopyTo(gray);
                    }
                    else
                    {
                        OpenCvSharp.Cv2.CvtColor(mat, gray, OpenCvSharp.ColorConversionCodes.BGR2GRAY);
                    }
                    OpenCvSharp.Cv2.MeanStdDev(gray, out var mean, out var deviation);

                    context.Report("{{id}}.mean", "Mean gray", mean.Val0);
                    context.Report("{{id}}.std", "Std deviation", deviation.Val0);
                }
            }
            """ + "\n";
    }

    /// <summary>
    /// Builds the .csproj text around the assemblies that hold four types the running application
    /// has loaded: the SDK step base, OpenCvSharp's Mat and two library types.
    /// </summary>
    private static string Project()
    {
        // Reference the assemblies Zalralix itself runs on, as HintPath items with
        // Private=false, so no copies are shipped.
        var assemblies = new[]
        {
            typeof(ImageLabStep).Assembly,
            typeof(Mat).Assembly,
            typeof(SurfaceCalculations).Assembly,
            typeof(ImagingMats).Assembly,
        };

        // Emits one Reference block per assembly, with Include set to the simple assembly name and
        // HintPath set to the file the process loaded it from, so the IDE resolves against those
        // same binaries. The eight leading spaces place each block under ItemGroup once the raw
        // literal's common indentation is stripped.
        var items = string.Join("\n", assemblies.Select(assembly =>
            $"        <Reference Include=\"{assembly.GetName().Name}\">\n" +
            $"            <HintPath>{assembly.Location}</HintPath>\n" +
            $"            <Private>false</Private>\n" +
            $"        </Reference>"));

        // EnableDefaultCompileItems takes in every .cs file in the folder, GlobalUsings.cs among
        // them. The blank line before the closing quotes leaves the text ending in one newline,
        // where the other templates append "\n" instead.
        return
            $$"""
            <Project Sdk="Microsoft.NET.Sdk">

                <PropertyGroup>
                    <TargetFramework>net10.0</TargetFramework>
                    <Nullable>enable</Nullable>
                    <ImplicitUsings>enable</ImplicitUsings>
                    <EnableDefaultCompileItems>true</EnableDefaultCompileItems>
                </PropertyGroup>

                <ItemGroup>
            {{items}}
                </ItemGroup>

            </Project>

            """;
    }

    /// <summary>
    /// README text: the title as heading, then the register, edit, save and debug steps, naming the
    /// step file by its generated type name.
    /// </summary>
    private static string Readme(string title, string typeName)
    {
        // The raw literal ends without a newline, so one is appended to give README.md a final
        // line break.
        return
            $$"""
            # {{title}}

            An Image Lab step package. Zalralix compiles the C# in this folder at runtime - no build step
            is needed, and no .NET SDK has to be installed. The .csproj is only here so an IDE offers
            IntelliSense against the same assemblies.

            A pipeline carries a stack of layers (image, mask, raw values, label map, contours), not a
            single picture. A step declares which layer it reads and what it produces, so a
            segmentation adds a mask instead of destroying the image it came from. `AGENTS.md` has the
            whole contract with worked examples.

            ## Working on it

            1. Register the parent directory in Zalralix: Image Lab, toolbar, "Step projects", "Add
               directory...".
            2. Open this folder in your IDE and edit `{{typeName}}.cs`.
            3. Save. Zalralix recompiles the package and re-runs the pipeline; compile errors appear in
               the step projects panel with file and line.
            4. To debug, attach your IDE to the running Zalralix process - portable PDBs are emitted, so
               breakpoints in this file are hit.

            `AGENTS.md` holds the full step API, and is meant as the context to hand to an AI assistant
            writing steps for this package.
            """ + "\n";
    }

    /// <summary>
    /// AGENTS.md text. Only the title and ImageLabSdkVersion.Current are interpolated, so the
    /// sample manifest shows the same apiVersion the real step.json received.
    /// </summary>
    private static string Documentation(string title)
    {
        // The double-dollar form keeps every single brace in the JSON and C# samples literal, so
        // the samples can be edited without escaping; only {{...}} is substituted.
        return
            $$"""
            # Image Lab step API ({{title}})

            Zalralix compiles every C# file in this folder into one assembly and registers every public,
            non-abstract class deriving from `ImageLabStep` that has a parameterless constructor. Write
            plain C#; there is no script sandbox and no code generation. Saving a file recompiles the
            package in the running application, and compile errors appear in its step projects panel
            with file and line.

            ## Manifest

            `step.json` describes the package:

            ```json
            {
              "id": "surface-pores",     // package id; part of the step's type id
              "title": "Surface pores",  // fallback title for a single-step package
              "description": "",
              "author": "",
              "version": "1.0.0",        // recipes pin this version
              "apiVersion": "{{ImageLabSdkVersion.Current}}",   // step API this package was written against
              "icon": "puzzle",          // Lucide icon name
              "category": "Analysis",
              "tags": []
            }
            ```

            A step is registered as `ext.<project>.<step>`, where `<project>` comes from the project
            directory (or its `project.json`) and `<step>` from `[ImageLabStepInfo(Id = ...)]`, falling
            back to the package id for a single-step package. `ImageLabSdkVersion` decides whether a
            package is compatible: a different major version is refused with a readable message.

            ## The layer stack

            A pipeline does not carry one image, it carries a `LayerStack`: several pixel-aligned
            layers that share one geometry (`Width`, `Height`) and one physical calibration
            (`MillimetersPerPixelX/Y`, valid for every layer). Every `ImageLayer` has a `Name`, a
            `Kind`, its payload and a `LayerDisplay` (visibility, opacity, `LayerBlendMode`).

            | `LayerKind` | Payload | Used for |
            | --- | --- | --- |
            | `Image` | `Rgb24` + optional `Alpha` | photos, filtered images, rendered heightmaps |
            | `Mask` | `Mask`, one byte per pixel, 0..255 | segmentation, regions of interest |
            | `Raw` | `Values`, one float per pixel | heightmap heights and quantities derived from them |
            | `Labels` | `Labels`, one int per pixel, 0 = background | object ids, for per-object analysis |
            | `Vector` | `Shapes`, polygons | contours drawn over the image |

            `LayerKind` is a flag enum, so a step or a parameter can accept several kinds
            (`LayerKind.Image | LayerKind.Mask`, or `LayerKind.Any`). Two layers matter by role:

            - **active layer** (`Stack.ActiveLayerName`): what a step works on unless it says otherwise.
            - **result layer** (`Stack.ResultLayerName`): what the pipeline hands on to a table analysis
              or a model. Without one, the composition of the visible layers is used. The user sets it
              in the layer panel; a step does not.

            Layers are immutable records: change one with `layer with { ... }`, never in place. That is
            what lets every pipeline stage keep its own stack cheaply.

            ## Writing a step

            Derive from `MatTransformStep` when the step works on OpenCV pixels and keeps the image
            size. The conversion to and from the stack happens for you, and the Mat is BGR (BGRA with
            transparency, single channel when the step runs on a mask):

            ```csharp
            [ImageLabStepInfo(Id = "smooth", Title = "Smooth", Icon = "waves", Category = "Image correction")]
            public sealed class SmoothStep : MatTransformStep
            {
                [StepParameter("Kernel size", Min = 3, Max = 31, Step = 2)]
                public int KernelSize { get; set; } = 5;

                protected override void Transform(OpenCvSharp.Mat mat, StepContext context)
                {
                    var kernel = Math.Max(3, KernelSize) | 1;
                    OpenCvSharp.Cv2.GaussianBlur(mat, mat, new OpenCvSharp.Size(kernel, kernel), 0);
                }
            }
            ```

            Derive from `ImageLabStep` for everything else and implement `Execute(StepContext)`. A step
            returns nothing: it writes into the context.

            ```csharp
            public sealed class MyStep : ImageLabStep
            {
                public override void Execute(StepContext context)
                {
                    context.Report("my.value", "Value", 1.0);
                }
            }
            ```

            `Execute` runs on a background thread and must not touch UI state. Honour
            `context.CancellationToken` in long loops. `IsSupported` gates a step by platform;
            `MatTransformStep` already reports Windows-only because OpenCV ships there.

            ## Declaring what a step reads and produces

            ```csharp
            [StepLayers(Input = LayerKind.Image | LayerKind.Mask, Output = LayerOutput.AddAndActivate,
                        OutputKind = LayerKind.Mask, OutputName = "Threshold")]
            ```

            - `Input` is binding: the framework resolves it and hands the step that layer. The active
              layer wins when it matches, otherwise the topmost layer of the kind. Without the
              attribute a step gets the active layer, which is what a simple filter wants.
            - `RequiresInput = false` lets a step run even when no layer of the kind exists.
            - `Output` describes what the step does with its result and provides the default for the
              add-methods: `LayerOutput.ReplaceInput` (default), `AddLayer` (adds and leaves the focus
              alone), `AddAndActivate` (adds and the following steps work on it).
            - `OutputKind` and `OutputName` name the produced layer. The framework makes the name
              unique in the stack ("Mask" becomes "Mask 2" when taken).

            A step that segments should add a mask rather than overwrite the picture - that is the
            difference between a pipeline you can still look at afterwards and one you cannot.

            ## StepContext

            **Reading**

            - `Input` - the layer the step was handed; `InputName` follows it when it is replaced.
            - `InputRgb24` - RGB bytes of the input (masks and label maps come as grey).
            - `InputValues` - raw floats of the input, or of the topmost raw layer.
            - `InputMat()` - the input as an OpenCV Mat; **the caller disposes it**.
            - `Stack`, `Width`, `Height`, `MillimetersPerPixelX/Y`, `CancellationToken`.
            - `Layer(reference, kind)` - resolves a `LayerReference` parameter.
            - `Region(reference)` - the mask to restrict to, as a `MaskRegion`.

            **Writing to the input layer**

            - `SetImage(rgb24, alpha)`, `SetImage(width, height, rgb24, alpha)`, `SetMask(mask)`,
              `SetValues(values, label)`.
            - `SetMat(mat)` - writes a Mat back; a Mat of a different size resizes the whole stack.

            **Adding layers**

            - `AddImage(name, rgb24, alpha, activate)`, `AddMask(name, mask, activate)`,
              `AddValues(name, values, label, activate)`, `AddLabels(name, labels, count, activate)`.
            - `AddMat(name, mat, activate)` - single channel becomes a mask, anything else an image.
            - `AddLayer(layer, activate)`, `Remove(name)`.
            - `AddOverlay(overlay)` - all overlays of one run land in one vector layer, so the user can
              show and hide a step's drawings as a whole.

            Passing `null` as the name uses `OutputName`; passing `null` for `activate` follows the
            declared `Output`.

            **Geometry** - `Crop(left, top, width, height)`, `Resize(width, height)`,
            `SetCalibration(mmPerPixel)`. Geometry changes go through the context so `LayerGeometry`
            can carry **every** layer along: masks and label maps nearest-neighbour, pictures and raw
            values interpolated, polygons moved and scaled. Never resize one layer yourself.

            **Results** - `Report(id, label, value, unit, unreliable)` or `Report(ImageLabMetric)`,
            `Warn(message)`, `AddHistogram(id, label, unit, edges, counts)` or
            `AddHistogram(ImageLabHistogram)`. Metric ids are stable identifiers: recipes, tables and
            trained models reference them, so prefix them with your package id and do not rename them
            lightly. `ImageLabOverlay(label, cssColor, polygons)` carries polygons in image pixels.
            `StepRegistration` is the identity the loader assigns a project step; you never build one.

            ## Masks

            A mask is 8-bit, 0 = outside, 255 = inside, values in between allowed (soft edges,
            probabilities). Declaring a mask input gives the step a `MaskRegion`:

            ```csharp
            [StepParameter("Restrict to", Editor = StepParameterEditor.Layer,
                           Layers = LayerKind.Mask, Optional = true)]
            public LayerReference Region { get; set; } = LayerReference.Automatic;

            public override void Execute(StepContext context)
            {
                var region = context.Region(Region);   // null when the stack has no mask
                if (region is { IsEmpty: false })
                {
                    // region.Left/Top/Width/Height enclose everything it selects
                    // region.Contains(x, y) and region.At(x, y) read it per pixel
                    // region.ToMat(context.Height) hands it to an OpenCV call that takes a mask
                }
            }
            ```

            ## Parameters

            Any public read/write property with `[StepParameter("Label")]` becomes an editor:

            - `Min`, `Max`, `Step`, `Unit`, `Placeholder`, `Description`, `Order`, `Group`
            - `HalfWidth = true` puts two parameters side by side
            - `Editor` overrides what the type would pick on its own: `StepParameterEditor.Auto` (the
              default), `Number`, `Slider`, `Toggle`, `Choice`, `Text`, `Color`, `File`, `Layer`.
              `Custom` is reserved for the application's own editors. Left on `Auto`, numbers become
              number fields, `bool` becomes a toggle, `enum` a menu, `string` a text field and a
              `LayerReference` a layer picker
            - `Layers = LayerKind.Mask` filters what a layer parameter offers, `Optional = true` lets
              it be left empty, `FileFilter` filters a file picker
            - `[VisibleWhen(nameof(Mode), MyMode.Adaptive)]` shows a parameter only for certain values
            - `[StepChoice("Flat-field (divide)")]` labels an enum member
            - `[StepParameterList("Colour classes", ItemTitleProperty = nameof(ColorClass.Name))]` on a
              `List<T>` edits `T`'s own `[StepParameter]` properties as repeatable sub-forms

            Values are persisted in recipes automatically; properties without the attribute are
            persisted too but stay out of the UI.

            ## Worked examples

            **Producing a mask** - segment and leave the picture intact:

            ```csharp
            [ImageLabStepInfo(Id = "bright", Title = "Bright areas", Icon = "circle-half")]
            [StepLayers(Input = LayerKind.Image, Output = LayerOutput.AddAndActivate,
                        OutputKind = LayerKind.Mask, OutputName = "Bright")]
            public sealed class BrightAreasStep : ImageLabStep
            {
                [StepParameter("Threshold", Min = 0, Max = 255)]
                public int Threshold { get; set; } = 200;

                public override bool IsSupported => OperatingSystem.IsWindows();

                public override void Execute(StepContext context)
                {
                    using var input = context.InputMat();
                    using var gray = new OpenCvSharp.Mat();
                    OpenCvSharp.Cv2.CvtColor(input, gray, OpenCvSharp.ColorConversionCodes.BGR2GRAY);
                    using var mask = new OpenCvSharp.Mat();
                    OpenCvSharp.Cv2.Threshold(gray, mask, Threshold, 255, OpenCvSharp.ThresholdTypes.Binary);

                    context.Report("bright.area", "Bright area",
                        OpenCvSharp.Cv2.CountNonZero(mask) * 100.0 / (context.Width * context.Height), "%");
                    context.AddMat(null, mask);
                }
            }
            ```

            **Consuming a mask** - measure only inside a region:

            ```csharp
            public sealed class RegionMeanStep : ImageLabStep
            {
                [StepParameter("Restrict to", Editor = StepParameterEditor.Layer, Layers = LayerKind.Mask)]
                public LayerReference Region { get; set; } = LayerReference.Automatic;

                public override void Execute(StepContext context)
                {
                    var region = context.Region(Region);
                    var pixels = context.InputRgb24;
                    double sum = 0;
                    var counted = 0;

                    for (var index = 0; index < context.Width * context.Height; index++)
                    {
                        if (region != null && region.Values[index] <= 127)
                        {
                            continue;
                        }

                        sum += (pixels[index * 3] + pixels[index * 3 + 1] + pixels[index * 3 + 2]) / 3.0;
                        counted++;
                    }

                    context.Report("region.mean", "Mean inside region", counted > 0 ? sum / counted : double.NaN);
                }
            }
            ```

            **Working on raw heightmap values** - and producing a derived raw layer:

            ```csharp
            [StepLayers(Input = LayerKind.Raw, Output = LayerOutput.AddLayer,
                        OutputKind = LayerKind.Raw, OutputName = "Deviation", RequiresInput = false)]
            public sealed class DeviationStep : ImageLabStep
            {
                public override void Execute(StepContext context)
                {
                    var values = context.InputValues;
                    if (values == null)
                    {
                        context.Warn("This step needs a heightmap source with raw values.");
                        return;
                    }

                    var mean = values.Average();
                    var deviation = values.Select(value => (float)(value - mean)).ToArray();
                    context.Report("height.mean", "Mean height", mean);
                    context.AddValues(null, deviation, "Deviation from mean");
                }
            }
            ```

            **Producing a label map** - one id per object, for per-object analysis later:

            ```csharp
            [StepLayers(Input = LayerKind.Mask, Output = LayerOutput.AddLayer,
                        OutputKind = LayerKind.Labels, OutputName = "Objects")]
            public sealed class LabelStep : ImageLabStep
            {
                public override bool IsSupported => OperatingSystem.IsWindows();

                public override void Execute(StepContext context)
                {
                    using var mask = context.InputMat();
                    using var labels = new OpenCvSharp.Mat();
                    var count = OpenCvSharp.Cv2.ConnectedComponents(mask, labels);

                    var ids = new int[context.Width * context.Height];
                    System.Runtime.InteropServices.Marshal.Copy(labels.Data, ids, 0, ids.Length);

                    context.Report("objects.count", "Object count", count - 1);
                    context.AddLabels(null, ids, count - 1);
                }
            }
            ```

            **Drawing contours** as a vector layer:

            ```csharp
            context.AddOverlay(new ImageLabOverlay("Objects", "#22c55e", polygons));
            ```

            ## Available API

            The compilation references the framework, this SDK, OpenCvSharp (`OpenCvSharp.*`) and the
            Jalsavo calculation libraries (`Jalsavo.RilNetCalculations.*`).

            A package may ship its own assemblies: drop the `.dll` files anywhere in the package folder
            (`lib/` by convention) and they are referenced by the compilation and loaded with the
            package. Add them to the `.csproj` as `<Reference>` so the IDE sees them too. A DLL whose
            name matches an assembly Zalralix already loaded is ignored with a warning - two copies of
            the same assembly would produce types that look identical but are not. NuGet packages are
            not restored; vendor the DLLs you need.

            `StepMetadata` resolves a step type's default id, title and icon; you rarely call it
            yourself, but it is what makes `[ImageLabStepInfo]` optional.

            ## Rules of thumb

            - Segment into a mask, do not overwrite the picture. Transform the picture only when
              transforming it is the point (blur, contrast, colour).
            - OpenCV size-changing operations need a separate destination Mat; `Cv2.Resize(m, m, ...)`
              is undefined behaviour and crashes the process. Change the size through
              `context.Resize`/`Crop` or by writing a differently sized Mat with `SetMat`.
            - Dispose every intermediate `Mat` (`using var`); the pipeline runs on every parameter change.
            - Keep metric ids stable and prefixed with your package id.
            - Do not assume a stack has only one layer, and do not assume yours is the last step.
            """ + "\n";
    }

    /// <summary>
    /// Returns the path unchanged if no directory exists there. Otherwise it returns the first free
    /// "path-N", counting up from 2: with "pores" and "pores-2" taken, it returns "pores-3".
    /// </summary>
    private static string UniqueFolder(string path)
    {
        if (!Directory.Exists(path))
        {
            return path;
        }

        // Numbering starts at 2; the bare name counts as the first copy.
        var suffix = 2;
        // Only Directory.Exists is checked, so the loop stops at the first number with no
        // directory of that name.
        while (Directory.Exists($"{path}-{suffix}"))
        {
            suffix++;
        }

        return $"{path}-{suffix}";
    }

    /// <summary>
    /// Makes a value usable inside a regular C# string literal, as needed for the generated Title
    /// attribute.
    /// </summary>
    private static string CSharpString(string value)
    {
        // Backslashes are escaped before quotes, so a"b\c becomes a\"b\\c. Doing quotes first
        // would have the second Replace double the backslash that the quote escape just added.
        return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    /// <summary>
    /// Builds a PascalCase identifier ending in "Step". "surface pores 2.0" splits into surface,
    /// pores, 2 and 0 and becomes "SurfacePores20Step". An empty or all-symbol title gives
    /// "CustomStep".
    /// </summary>
    private static string TypeName(string title)
    {
        // Splits on space, hyphen, underscore and dot, and drops the empty parts that repeated
        // separators leave. Each part keeps its first character uppercased and the rest
        // lowercased, so "HDR" turns into "Hdr".
        var words = title.Split(' ', '-', '_', '.')
            .Where(part => part.Length > 0)
            .Select(part => char.ToUpperInvariant(part[0]) + part.Substring(1).ToLowerInvariant());
        var candidate = string.Concat(words);
        // Removes characters the split did not handle, such as apostrophes or brackets: "user's
        // filter" becomes "UsersFilter".
        candidate = new string(candidate.Where(char.IsLetterOrDigit).ToArray());

        // A C# identifier cannot start with a digit, and an empty string is no identifier, so both
        // get a prefix. "3d scan" yields "3dScan" and so becomes "Custom3dScan".
        if (candidate.Length == 0 || char.IsDigit(candidate[0]))
        {
            candidate = "Custom" + candidate;
        }

        // Ordinal comparison: "Blur step" gives "BlurStep", which already ends in "Step" and is
        // kept as is, while "Surface pores" gains the suffix and becomes "SurfacePoresStep".
        return candidate.EndsWith("Step", StringComparison.Ordinal) ? candidate : candidate + "Step";
    }

    /// <summary>
    /// Lowercases letters and digits and maps every other character to a hyphen. "Surface Pores
    /// (v2)" becomes "surface-pores--v2-" at this point.
    /// </summary>
    private static string Slug(string value)
    {
        var characters = value.Select(character =>
            char.IsLetterOrDigit(character) ? char.ToLowerInvariant(character) : '-').ToArray();
        var slug = new string(characters);
        // One Replace pass halves a run of hyphens rather than collapsing it ("----" gives "--"),
        // so the loop repeats until no double hyphen is left. The example becomes
        // "surface-pores-v2-".
        while (slug.Contains("--", StringComparison.Ordinal))
        {
            slug = slug.Replace("--", "-", StringComparison.Ordinal);
        }

        // Trimming leading and trailing hyphens turns the example into "surface-pores-v2".
        slug = slug.Trim('-');
        // A title with no letters or digits leaves an empty slug, which falls back to "step". The
        // folder and manifest id then both start from "step".
        return slug.Length == 0 ? "step" : slug;
    }
}
