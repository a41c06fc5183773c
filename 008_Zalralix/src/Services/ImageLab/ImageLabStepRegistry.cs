using Zalralix.ImageLab;
using Zalralix.Services.ImageLab.Projects;
using Zalralix.Services.ImageLab.Steps;

namespace Zalralix.Services.ImageLab;

/// <summary>
/// The editable set of image-correction steps. The built-ins are always available; the
/// data-driven steps from the current project are appended via <see cref="SetProjectSteps"/>,
/// which rebuilds the set and raises <see cref="Changed"/>.
/// </summary>
public sealed class ImageLabStepRegistry
{
    /// <summary>The menu categories in display order. Project steps slot into their own
    /// categories (appended in <see cref="MenuCategories"/> if not already present).</summary>
    public static readonly string[] Categories =
    [
        "Image correction",
        "Morphology",
        "Segmentation",
        "Analysis",
        "Tools"
    ];

    /// <summary>
    /// Create is called for every new instance and once more for each support check, so it should
    /// return a fresh step each time.
    /// </summary>
    public sealed record StepType(string TypeId, string DisplayName, string Icon, string Category, Func<ImageLabStep> Create);

    private static readonly StepType[] BuiltIn =
    [
        new("grayscale", "Grayscale", "contrast", "Image correction", () => new GrayscaleStep()),
        new("invert", "Invert", "image-minus", "Image correction", () => new InvertStep()),
        new("median-blur", "Median blur", "droplets", "Image correction", () => new MedianBlurStep()),
        new("gaussian-blur", "Gaussian blur", "waves", "Image correction", () => new GaussianBlurStep()),
        new("clahe-contrast", "Adaptive contrast (CLAHE)", "sun-medium", "Image correction", () => new ClaheContrastStep()),
        new("histogram-equalization", "Histogram equalization", "bar-chart-3", "Image correction", () => new HistogramEqualizationStep()),
        new("normalize-contrast", "Normalize contrast", "unfold-horizontal", "Image correction", () => new NormalizeContrastStep()),
        new("white-balance", "White balance", "palette", "Image correction", () => new WhiteBalanceStep()),
        new("background-subtraction", "Background / flat-field", "lightbulb", "Image correction", () => new BackgroundSubtractionStep()),
        new("morphology", "Morphology", "shapes", "Morphology", () => new MorphologyStep()),
        new("fill-holes", "Fill holes", "paint-bucket", "Morphology", () => new FillHolesStep()),
        new("skeletonize", "Skeletonize", "git-branch", "Morphology", () => new SkeletonizeStep()),
        new("distance-transform", "Distance transform", "radar", "Morphology", () => new DistanceTransformStep()),
        new("watershed-separation", "Watershed separation", "split", "Morphology", () => new WatershedSeparationStep()),
        new("threshold", "Threshold", "circle-half", "Segmentation", () => new ThresholdStep()),
        new("edge-detection", "Edge detection", "spline", "Segmentation", () => new EdgeDetectionStep()),
        new("particle-count", "Particle count", "chart-scatter", "Segmentation", () => new ParticleCountStep()),
        new("blob-analysis", "Object analysis", "scan-search", "Segmentation", () => new BlobAnalysisStep()),
        new("label-objects", "Number objects", "list-ordered", "Segmentation", () => new LabelObjectsStep()),
        new("particle-characterization", "Particle morphology & distribution", "chart-pie", "Analysis", () => new ParticleCharacterizationStep()),
        new("intensity-statistics", "Intensity statistics", "chart-column", "Analysis", () => new IntensityStatisticsStep()),
        new("object-statistics", "Per-object statistics", "chart-scatter", "Analysis", () => new ObjectStatisticsStep()),
        new("sharpness-texture", "Sharpness & texture", "audio-waveform", "Analysis", () => new SharpnessStep()),
        new("surface-roughness", "Surface roughness", "mountain", "Analysis", () => new SurfaceRoughnessStep()),
        new("lustre-analysis", "Lustre analysis", "sparkles", "Analysis", () => new LustreAnalysisStep()),
        new("peak-segmentation", "Peak segmentation", "mountain-snow", "Analysis", () => new PeakSegmentationStep()),
        new("pit-detection", "Pore detection", "circle-dot", "Analysis", () => new PitDetectionStep()),
        new("flatten", "Flatten layers", "layers", "Tools", () => new FlattenStep()),
        new("crop-roi", "Crop (ROI)", "crop", "Tools", () => new CropStep()),
        new("calibration", "Pixel calibration", "ruler", "Tools", () => new CalibrationStep()),
        new("csharp-script", "C# script", "code", "Tools", () => new CSharpScriptStep()),
        new("ai-script", "AI Generated", "sparkles", "Tools", () => new AiGeneratedScriptStep()),
    ];

    private IReadOnlyList<StepType> _supported;
    private IReadOnlyList<StepType> _projectSteps = [];
    private IReadOnlyList<StepType> _all = BuiltIn;
    private IReadOnlyList<string> _menuCategories = Categories;

    public ImageLabStepRegistry()
    {
        // Computed here rather than in a field initializer because it reads the instance field
        // _all. Until SetProjectSteps is called, the register holds only the built-ins.
        _supported = SupportedOf(_all);
    }

    public event Action? Changed;

    public IReadOnlyList<StepType> All => _all;

    /// <summary>Only the steps that will actually run here. Steps that report themselves
    /// as unsupported (or fail to construct) are excluded, so the Add menu never offers
    /// a step that would fail at run time.</summary>
    public IReadOnlyList<StepType> Supported => _supported;

    /// <summary>Just the data-driven project steps (subset of <see cref="All"/>).</summary>
    public IReadOnlyList<StepType> ProjectSteps => _projectSteps;

    /// <summary>The menu categories in display order.</summary>
    public IReadOnlyList<string> MenuCategories => _menuCategories;

    /// <summary>
    /// Builds a project step from its embedded sources for a given <see cref="StepPinning"/>.
    /// Returns the created step (if any) plus the optional per-step error message.
    /// </summary>
    public Func<string, StepPinning, (ImageLabStep? Step, string? Error)>? EmbeddedStepFactory { get; set; }

    /// <summary>
    /// Computes a drift warning for a project step at a given pinning. Returns null when
    /// there is no drift or when no reporter is wired.
    /// </summary>
    public Func<string, StepPinning, string?>? DriftReporter { get; set; }

    /// <summary>Loads the project steps once; set by the step project service.</summary>
    public Func<Task>? ProjectStepsLoader { get; set; }

    /// <summary>Makes sure the project steps are loaded before a recipe naming them is read.</summary>
    public Task EnsureProjectStepsLoaded() => ProjectStepsLoader?.Invoke() ?? Task.CompletedTask;

    /// <summary>
    /// Creates a project step with the embedded-sources factory and surfaces any per-step
    /// error. When the factory is unwired, both outputs stay null and the caller can fall
    /// back to the built-in <see cref="CreateStep"/>.
    /// </summary>
    public ImageLabStep? CreateFromEmbeddedSources(string typeId, StepPinning pinning, out string? error)
    {
        // An unwired factory is not an error. Both outputs stay null so the caller can tell this
        // case apart from a factory that reported a failure.
        if (EmbeddedStepFactory is null)
        {
            error = null;
            return null;
        }
        // The factory may return a step and an error together; both are passed through unchanged.
        var (step, err) = EmbeddedStepFactory(typeId, pinning);
        error = err;
        return step;
    }

    /// <summary>
    /// Null both when there is no drift and when no reporter is wired.
    /// </summary>
    public string? DescribeDrift(string typeId, StepPinning pinning) => DriftReporter?.Invoke(typeId, pinning);

    /// <summary>
    /// Returns null for an unknown TypeId. A type that is unsupported here is still created,
    /// because this looks in All, not Supported.
    /// </summary>
    public ImageLabStep? CreateStep(string typeId) =>
        _all.FirstOrDefault(type => type.TypeId == typeId)?.Create();

    /// <summary>Whether the type came from the project (vs being a built-in).</summary>
    public bool IsProjectStep(string typeId) => _projectSteps.Any(type => type.TypeId == typeId);

    /// <summary>
    /// Replaces the project-step set and rebuilds the effective step register.
    /// Listeners get <see cref="Changed"/>.
    /// </summary>
    public void SetProjectSteps(IReadOnlyList<StepType> steps)
    {
        _projectSteps = steps;
        // Project steps always come after the built-ins. CreateStep takes the first match, so a
        // project step that reuses a built-in TypeId is never created through CreateStep, while
        // IsProjectStep still reports it as a project step.
        _all = [.. BuiltIn, .. steps];
        _supported = SupportedOf(_all);
        // Built-in categories keep their fixed order. New project categories follow in order of
        // first appearance, each listed once. Matching is exact, so a category differing only in
        // case from a built-in one becomes a separate menu entry.
        _menuCategories = [.. Categories, .. steps.Select(step => step.Category).Distinct().Where(category => !Categories.Contains(category))];
        // Raised only after every field has been rebuilt, so listeners reading All, Supported or
        // MenuCategories see the new set as a whole.
        Changed?.Invoke();
    }

    private static IReadOnlyList<StepType> SupportedOf(IReadOnlyList<StepType> types) =>
        types.Where(IsSupported).ToList();

    private static bool IsSupported(StepType type)
    {
        try
        {
            // Support is decided by building a throwaway instance of each step, so a constructor
            // that throws counts as unsupported instead of breaking the registry. This runs only
            // here, for every step type, at construction and on each SetProjectSteps call, not on
            // each read of Supported.
            return type.Create().IsSupported;
        }
        catch (Exception)
        {
            return false;
        }
    }
}

/// <summary>True on Windows, where the native OpenCvSharp runtime is loaded and the
/// OpenCV-backed steps work.</summary>
public static class ImageLabSupport
{
    /// <summary>
    /// Evaluated on every read; it reflects only the operating system and does not check whether
    /// the native runtime actually loaded.
    /// </summary>
    public static bool IsSupported => OperatingSystem.IsWindows();
}
