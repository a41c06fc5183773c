using System.IO;
using Zalralix.ImageLab;
using Zalralix.Services.ImageLab.Projects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Jalsavo.DataVault.Entities.Business.ImageLab;

namespace Zalralix.Services.ImageLab;

/// <summary>
/// Translates between a saved <see cref="ImageRecipe"/> and a list of live
/// <see cref="ImageLabStep"/> instances.
///
/// A step's configuration is its own public properties serialised as JSON, so the recipe is a
/// list of type ids with their parameters — no new persistence format to invent. On the way in,
/// properties that no longer exist are ignored (the serializer's default), so adding a parameter
/// later does not invalidate recipes already saved.
/// </summary>
public static class ImageLabRecipeCodec
{
    /// <summary>
    /// Written under this key when — and only when — the step is one a project package
    /// provides. Built-in steps round-trip as plain type ids, which is how every recipe
    /// saved before packages existed still loads: nothing here is required by the format.
    ///
    /// <para>The <c>$</c> prefix is what keeps this key distinct from a step parameter: no
    /// property name begins with <c>$</c>, so it can neither collide with a parameter nor be
    /// mistaken for one on the way back in.</para>
    /// </summary>
    public const string PinningKey = "$package";

    /// <summary>
    /// The source files of an offline project's package, embedded at save time and keyed by
    /// file name. Only written for offline projects: the loader tries the registry first, so a
    /// recipe opened where the package is available gets the live step rather than these
    /// copies — they matter where it is not.
    /// </summary>
    public const string SourcesKey = "$source";

    /// <summary>
    /// The recipe step type id reserved for layer preferences. It is not an
    /// <see cref="ImageLabStep"/> — nothing in the catalogue creates it and there is no class
    /// behind it — but a step list entry is the one storage mechanism a recipe has.
    ///
    /// Loading skips it by id, so a recipe carrying one still loads wherever the format is
    /// read; the preferences are read separately through <see cref="ReadLayers"/>.
    /// </summary>
    public const string LayersTypeId = "$layers";

    /// <summary>
    /// Replace makes a populated collection take the saved values instead of being added to the
    /// defaults the constructor set up; including nulls keeps a property that was saved as null
    /// null on reload.
    /// </summary>
    private static readonly JsonSerializerSettings Settings = new()
    {
        NullValueHandling = NullValueHandling.Include,
        ObjectCreationHandling = ObjectCreationHandling.Replace
    };

    /// <summary>
    /// <paramref name="projects"/> and <paramref name="embedProjectSources"/> together decide
    /// what a recipe built from a project step carries — see <see cref="StepPinning"/> for the
    /// two modes those combinations select. Nothing changes for a recipe built purely from
    /// built-in steps, which is unaffected by either parameter.
    /// </summary>
    public static ImageRecipe ToRecipe(string name, IEnumerable<ImageLabStep> steps, string? identifier = null,
        StepProjectService? projects = null, bool embedProjectSources = false,
        LayerPreferences? layers = null)
    {
        // Every step is written, disabled ones too, so the Enabled flag survives a save.
        var recipeSteps = steps.Select(step => new ImageRecipeStep
        {
            TypeId = step.TypeId,
            Enabled = step.Enabled,
            ParametersJson = SerializeStep(step, projects, embedProjectSources)
        }).ToList();

        // Preferences are only stored when there are some, so a recipe without them stays exactly
        // what older readers expect.
        if (layers is { IsEmpty: false })
            recipeSteps.Add(new ImageRecipeStep
            {
                TypeId = LayersTypeId,
                Enabled = true,
                ParametersJson = JsonConvert.SerializeObject(layers, Settings)
            });

        return new ImageRecipe { Identifier = identifier, Name = name, Steps = recipeSteps };
    }

    /// <summary>
    /// Creates a fresh instance of each recorded step in order, restoring its parameters.
    /// Steps whose type id is not in the registry are skipped and reported through
    /// <paramref name="unknownTypeIds"/>, so a recipe saved against a newer build degrades to
    /// "the parts this copy understands" rather than failing to open at all. Layer preferences
    /// are skipped too, but not reported here — see <see cref="Load"/> for the full result.
    /// </summary>
    public static List<ImageLabStep> ToSteps(ImageRecipe recipe, ImageLabStepRegistry registry,
        out List<string> unknownTypeIds)
    {
        var result = Load(recipe, registry);
        unknownTypeIds = result.UnknownTypeIds;
        return result.Steps;
    }

    /// <summary>
    /// <see cref="ToSteps"/> plus what it deliberately does not say — see
    /// <see cref="RecipeLoadResult.Warnings"/> for what that is and why it matters now that
    /// packages can go missing underneath a saved recipe.
    /// </summary>
    public static RecipeLoadResult Load(ImageRecipe recipe, ImageLabStepRegistry registry)
    {
        var steps = new List<ImageLabStep>();
        var unknown = new List<string>();
        var warnings = new List<string>();
        // Read up front and separately, because the loop below skips the layers entry by its id.
        var layers = ReadLayers(recipe);

        // Parameters first, then the pin check: a drift warning is judged once the step is
        // configured the way the recipe asked for, rather than against its defaults.
        foreach (var entry in recipe.Steps.Where(step => step.TypeId != LayersTypeId))
        {
            // Read before the step is created, since the embedded sources in the pinning may be
            // the only way to build the step.
            var pinning = ReadPinning(entry.ParametersJson);

            // Resolved from the embedded copy only where the registry has nothing for the
            // type id — the live build is preferred wherever there is one.
            var step = registry.CreateStep(entry.TypeId);
            // Embedded sources are tried only when the registry returns nothing; a type id the
            // registry knows always uses the live build.
            if (step == null && pinning is { HasSources: true })
            {
                // The registry's warning is kept only when the embedded build also failed; the
                // type id is then reported as unknown as well.
                step = registry.CreateFromEmbeddedSources(entry.TypeId, pinning, out var embeddedWarning);
                if (step == null && embeddedWarning != null)
                    warnings.Add(embeddedWarning);
            }

            if (step == null)
            {
                unknown.Add(entry.TypeId);
                continue;
            }

            // An empty or whitespace blob leaves the step at its defaults rather than being
            // parsed.
            if (!string.IsNullOrWhiteSpace(entry.ParametersJson))
            {
                try
                {
                    // The $package and $source keys sit in the same object; they land on no
                    // property because no property name begins with $.
                    JsonConvert.PopulateObject(entry.ParametersJson, step, Settings);
                }
                catch (Exception)
                {
                    // A step whose parameters cannot be read is reported rather than loaded
                    // with partial settings.
                    unknown.Add(entry.TypeId);
                    // The half-configured instance is dropped, never added, so the step list holds
                    // only steps whose parameters were all read.
                    continue;
                }
            }

            // Drift is only judged for entries that recorded a pinning; built-in steps never reach
            // this.
            if (pinning != null)
            {
                var drift = registry.DescribeDrift(entry.TypeId, pinning);
                if (drift != null)
                    warnings.Add(drift);
            }

            // Set after populating so the entry's Enabled value wins over any Enabled found in the
            // parameter blob.
            step.Enabled = entry.Enabled;
            steps.Add(step);
        }

        return new RecipeLoadResult(steps, unknown, warnings, layers);
    }

    /// <summary>
    /// Serialises what may leave the device, as opposed to what the database needs.
    ///
    /// The live record's <c>Identifier</c> ties it to the store it was saved in, so it is left
    /// out here: the <i>name</i> is what a person recognises the recipe by, and identity on the
    /// other side is assigned by whatever imports it rather than carried over.
    /// </summary>
    public static string ExportJson(ImageRecipe recipe)
        => JsonConvert.SerializeObject(new ImageRecipe
        {
            Name = recipe.Name,
            Steps = recipe.Steps,
            CreatedAt = recipe.CreatedAt,
            UpdatedAt = recipe.UpdatedAt
        }, Formatting.Indented);

    /// <summary>
    /// Reads a recipe back from <see cref="ExportJson"/> output. Returns <c>null</c> when the
    /// content is not a named recipe.
    /// </summary>
    public static ImageRecipe? ImportJson(string json)
    {
        // A non-JSON input throws from here instead of returning null; only valid JSON without a
        // name gives null.
        var recipe = JsonConvert.DeserializeObject<ImageRecipe>(json);
        if (recipe == null || string.IsNullOrWhiteSpace(recipe.Name))
            return null;

        // Even an identifier found in the file is cleared, so an import never takes over the
        // identity of an existing record.
        recipe.Identifier = null; // assigned by the importing side
        return recipe;
    }

    /// <summary>
    /// Reads a recipe's layer preferences, or an empty set where there are none — which is what
    /// every recipe saved before this existed is. The step is skipped when loading
    /// (see <see cref="LayersTypeId"/>), so routing the caller through this method is what lets
    /// a pre-existing recipe say nothing about layers rather than have to.
    /// </summary>
    public static LayerPreferences ReadLayers(ImageRecipe recipe)
    {
        // Only the first layers entry counts; any later duplicates are ignored.
        var step = recipe.Steps.FirstOrDefault(step => step.TypeId == LayersTypeId);
        if (step == null)
            return new LayerPreferences();

        try
        {
            // A null or empty blob, or one that is not valid preferences, gives an empty set
            // rather than failing the load.
            return JsonConvert.DeserializeObject<LayerPreferences>(step.ParametersJson, Settings)
                   ?? new LayerPreferences();
        }
        catch (Exception)
        {
            return new LayerPreferences();
        }
    }

    /// <summary>
    /// Whether any step in the recipe is one a project package provides, judged by the
    /// type-id prefix reserved for package types.
    /// </summary>
    public static bool UsesProjectSteps(ImageRecipe recipe)
        => recipe.Steps.Any(step => step.TypeId.StartsWith("ext.", StringComparison.Ordinal));

    /// <summary>
    /// The provenance recorded in an entry's parameters, or <c>null</c> where there is none —
    /// which is every recipe saved against a built-in step, and all recipes saved before this
    /// existed. Parsing as a whole rather than extracting <see cref="PinningKey"/> specifically
    /// is what lets a genuinely malformed blob fall back to "no provenance" rather than throw
    /// out of the middle of <see cref="Load"/>.
    /// </summary>
    /// <summary>Whether the text has the shape of a stored recipe's identifier (a database object id, 24 hex digits).</summary>
    public static bool IsRecipeIdentifier(string? text) => text is { Length: 24 } && text.All(char.IsAsciiHexDigit);

    public static StepPinning? ReadPinning(string? parametersJson)
    {
        if (string.IsNullOrWhiteSpace(parametersJson))
            return null;

        try
        {
            // Parse throws on text that is not a JSON object, such as an array; the catch below
            // turns that into "no provenance".
            var root = JObject.Parse(parametersJson);
            // A $package value that is not an object counts as no pinning, even if $source is
            // present.
            if (root[PinningKey] is not JObject pinning)
                return null;

            // Sources are only read alongside a pinning; a missing or non-object $source gives
            // null, which is what HasSources checks.
            var sources = root[SourcesKey] as JObject;
            return new StepPinning(
                pinning.Value<string>("project") ?? "",
                pinning.Value<string>("package") ?? "",
                pinning.Value<string>("version") ?? "",
                pinning.Value<string>("hash") ?? "",
                sources == null
                    ? null
                    : sources.Properties().ToDictionary(property => property.Name,
                        property => property.Value.Value<string>() ?? ""));
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string SerializeStep(ImageLabStep step, StepProjectService? projects, bool embedSources)
    {
        // A tree rather than a string so the provenance keys land on the same object the
        // parameters do.
        var root = JObject.FromObject(step, JsonSerializer.Create(Settings));

        // Pinned unconditionally for project steps, because drift detection needs it.
        var pinned = projects?.FindPackage(step.TypeId);
        // Steps with no matching package, including every step when projects is null, serialise as
        // bare parameters.
        if (pinned == null)
            return root.ToString(Formatting.None);

        // Version and hash are recorded so that DescribeDrift can compare them with the package
        // present when the recipe is loaded.
        root[PinningKey] = new JObject
        {
            ["project"] = pinned.ProjectName,
            ["package"] = pinned.Id,
            ["version"] = pinned.DisplayVersion,
            ["hash"] = pinned.SourceHash
        };

        // The current source files are read and embedded by file name; a file that cannot be
        // read is left out.
        if (embedSources)
        {
            var sources = new JObject();
            foreach (var file in pinned.SourceFiles)
            {
                try
                {
                    // Keyed by bare file name, so two files with the same name in different
                    // folders end up as one entry, and the last one read wins.
                    sources[Path.GetFileName(file)] = File.ReadAllText(file);
                }
                catch (Exception) { }
            }

            // Written even when every read failed, so an empty $source object can appear.
            root[SourcesKey] = sources;
        }

        return root.ToString(Formatting.None);
    }
}

/// <summary>
/// What <see cref="ImageLabRecipeCodec.Load"/> returns: the runnable steps, the recorded type
/// ids that could not be resolved, the non-fatal warnings worth surfacing to a person, and the
/// layer preferences the recipe carries (empty where it predates them).
/// The first two are what <see cref="ImageLabRecipeCodec.ToSteps"/> has always been.
///
/// <para><see cref="Warnings"/> collects what the registry reports when a step could not be
/// rebuilt from its embedded sources, and any drift between a pinned package and the one
/// present now.</para>
/// </summary>
public sealed record RecipeLoadResult(
    List<ImageLabStep> Steps,
    List<string> UnknownTypeIds,
    List<string> Warnings,
    LayerPreferences Layers)
{
    /// <summary>The step types the recipe names that are not installed, as a phrase; null when there are none.</summary>
    public string? MissingStepsMessage() => UnknownTypeIds.Count switch
    {
        0 => null,
        1 => $"the step type '{UnknownTypeIds[0]}', which is not installed",
        _ => $"the step types {string.Join(", ", UnknownTypeIds.Select(id => $"'{id}'"))}, which are not installed",
    };
}
