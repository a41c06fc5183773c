using System.Text.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Zalralix.ImageLab;
using Zalralix.Services.ImageLab;
using Zalralix.Services.ImageLab.Parameters;
using Jalsavo.DataVault.Entities.Business.ImageLab;

namespace Zalralix.Services.Intents.ImageLab;

/// <summary>
/// The pure core of the tools: resolving a recipe by name or id against what the
/// user has and what ships, validating steps against the types and parameters the
/// registry declares, and projections of everything the step models carry onto
/// plain, named values an assistant can read.
/// </summary>
/// <remarks>
/// Parameters are matched to the step models by property name and are populated
/// onto a live step model rather than written into the stored JSON by hand, so
/// what is stored matches what the step model itself serialises.
/// </remarks>
public static class ImageLabIntentSupport
{
    /// <summary>Recipe names that refer to shipped recipes rather than anything persisted.</summary>
    public const string BuiltInPrefix = "built-in:";

    /// <summary>Enums by name, nulls kept, so an unset value is still reported as null.</summary>
    private static readonly JsonSerializerSettings Readable = new()
    {
        Converters = [new StringEnumConverter()],
        NullValueHandling = NullValueHandling.Include,
    };

    /// <summary>Applies changes onto a live step model: matching is by property name, unknown names fail loudly.</summary>
    private static readonly JsonSerializerSettings Populate = new()
    {
        ObjectCreationHandling = ObjectCreationHandling.Replace,
        MissingMemberHandling = MissingMemberHandling.Error,
    };

    /// <returns>
    /// Whether any step of the recipe carries code: a script step, or parameters
    /// holding a script source.
    /// </returns>
    public static bool CarriesCode(IEnumerable<ImageLabStepInput> steps) => steps is not null && steps.Any(step =>
        IsScript(step.TypeId) || step.Parameters is { ValueKind: JsonValueKind.Object } parameters &&
            parameters.TryGetProperty("$source", out _));

    /// <returns>Whether any step of the recipe carries code. See the overload taking inputs.</returns>
    public static bool CarriesCode(ImageRecipe recipe) => recipe.Steps.Any(step =>
        IsScript(step.TypeId) || step.ParametersJson.Contains("\"$source\"", StringComparison.Ordinal));

    /// <summary>
    /// Type ids are compared exactly and with case, so only these two ids count as script steps.
    /// </summary>
    private static bool IsScript(string typeId) => typeId is "csharp-script" or "ai-script";

    /// <returns>
    /// The saved copy of a shipped recipe: one already stored with this name and
    /// exactly these steps if there is one, otherwise a new copy saved now.
    /// </returns>
    public static async Task<ImageRecipe> StoredCopy(IImageRecipeService recipes, ImageRecipe shipped) =>
        (await recipes.GetRecipes()).FirstOrDefault(stored =>
            stored.Identifier is not null &&
            string.Equals(stored.Name, shipped.Name, StringComparison.Ordinal) &&
            Steps(stored).SequenceEqual(Steps(shipped)))
        ?? await recipes.SaveRecipe(new ImageRecipe
        {
            Name = shipped.Name,
            Steps = [.. shipped.Steps.Select(step => new ImageRecipeStep
            {
                TypeId = step.TypeId,
                Enabled = step.Enabled,
                ParametersJson = step.ParametersJson,
            })],
        });

    // ImageRecipe does not override equality, so a recipe already stored is compared step by step.
    private static IEnumerable<(string TypeId, bool Enabled, string Parameters)> Steps(ImageRecipe recipe) =>
        recipe.Steps.Select(step => (step.TypeId, step.Enabled, step.ParametersJson));

    /// <summary>
    /// Resolves what an intent names: a shipped recipe by its <c>built-in:</c> name, a
    /// saved recipe by id, or a name matched without regard to case against the saved
    /// recipes and then the shipped ones. A name more than one saved recipe owns does
    /// not fall through to the shipped recipes, because the user named their own copy
    /// and silently using another would be worse than failing.
    /// </summary>
    public static async Task<(ImageRecipe Recipe, bool BuiltIn, string Error)> Find(
        IImageRecipeService recipes, string recipe)
    {
        // Null, empty and whitespace-only names are rejected before any store access.
        if (string.IsNullOrWhiteSpace(recipe))
        {
            return (null, false, "Name the recipe by id or name (list_image_recipes).");
        }

        // Surrounding whitespace is dropped before every lookup, including the prefix test.
        string key = recipe.Trim();

        // The prefix is matched without regard to case, so "Built-In:" works too. The rest of the
        // name is trimmed again inside BuiltIn.
        if (key.StartsWith(BuiltInPrefix, StringComparison.OrdinalIgnoreCase))
        {
            // A built-in: request names the shipped original, so the user's copy is
            // not served in its place.
            ImageRecipe shipped = BuiltIn(key[BuiltInPrefix.Length..]);
            return shipped is not null
                ? (shipped, true, null)
                : (null, false, $"There is no built-in recipe '{key[BuiltInPrefix.Length..]}'. Built-in: {BuiltInNames()}.");
        }

        // The id lookup is tried only for text shaped like an identifier. If no recipe has that
        // id, the text is still tried as a name below.
        if (ImageLabRecipeCodec.IsRecipeIdentifier(key) && (await recipes.GetRecipe(key)) is { } byId)
        {
            return (byId, false, null);
        }

        var saved = await recipes.GetRecipes();
        var matches = saved.Where(candidate =>
            string.Equals(candidate.Name, key, StringComparison.OrdinalIgnoreCase)).ToList();
        // Exactly one saved match wins, even if a shipped recipe has the same name.
        if (matches.Count == 1)
        {
            return (matches[0], false, null);
        }
        if (matches.Count > 1)
        {
            return (null, false, $"{matches.Count} recipes are called '{key}'; name one by id: {string.Join(", ", matches.Select(candidate => candidate.Identifier))}.");
        }

        // Shipped recipes are consulted only when no saved recipe has this name.
        if (BuiltIn(key) is { } builtIn)
        {
            return (builtIn, true, null);
        }

        // The error lists every saved name, or "none" when nothing is saved, so the caller can
        // pick a valid one.
        var names = saved.Select(candidate => $"'{candidate.Name}'").ToList();
        return (null, false, $"There is no recipe '{key}'. Saved: {(names.Count == 0 ? "none" : string.Join(", ", names))}; built-in: {BuiltInNames()}.");
    }

    private static ImageRecipe BuiltIn(string name) =>
        ImageLabBuiltInRecipes.All.FirstOrDefault(recipe => string.Equals(recipe.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

    private static string BuiltInNames() =>
        string.Join(", ", ImageLabBuiltInRecipes.All.Select(recipe => $"'{recipe.Name}'"));

    /// <summary>
    /// Builds steps, validated against the registry: unknown types, unknown
    /// parameters and values the step model rejects are reported rather than stored.
    /// </summary>
    public static (List<ImageRecipeStep> Steps, List<string> Errors) ToRecipeSteps(
        IReadOnlyList<ImageLabStepInput> inputs, ImageLabStepRegistry registry)
    {
        var steps = new List<ImageRecipeStep>();
        var errors = new List<string>();

        for (int index = 0; index < inputs.Count; index++)
        {
            ImageLabStepInput input = inputs[index];
            // Positions are 1-based and use the type id as supplied, untrimmed. The third input
            // with type "blur" is reported as "step 3 ('blur')".
            string where = $"step {index + 1} ('{input.TypeId}')";

            // A null or blank type id counts as unknown without asking the registry. Otherwise the
            // id is trimmed before lookup.
            ImageLabStep step = string.IsNullOrWhiteSpace(input.TypeId) ? null : registry.CreateStep(input.TypeId.Trim());
            if (step is null)
            {
                errors.Add($"{where}: unknown step type; list_image_lab_steps lists the types this installation knows.");
                continue;
            }

            // The raw text is reparsed into JSON.NET because the step models are populated through
            // Newtonsoft, not System.Text.Json.
            JObject changes = input.Parameters is { ValueKind: JsonValueKind.Object } parameters
                ? JObject.Parse(parameters.GetRawText())
                : new JObject();
            // Only an object is parsed into changes above; anything else yields an empty set. This
            // check therefore rejects arrays, strings, numbers and booleans. A null or absent
            // value passes and leaves the step at its defaults.
            if (input.Parameters is { ValueKind: not (JsonValueKind.Null or JsonValueKind.Undefined) } is true && input.Parameters is { ValueKind: not JsonValueKind.Object })
            {
                errors.Add($"{where}: parameters must be an object of name/value pairs.");
                continue;
            }

            // Pseudo-properties the converters understand (layer blendings) are not
            // part of the step itself.
            var values = new JObject(changes.Properties().Where(property => !property.Name.StartsWith('$')));

            HashSet<string> known = ParameterNames(step);
            // Every unknown name is collected, so one error lists them all rather than only the
            // first. $ names were already removed and are never reported here.
            List<string> unknown = [.. values.Properties().Select(property => property.Name).Where(name => !known.Contains(name))];
            if (unknown.Count > 0)
            {
                errors.Add(
                    $"{where}: unknown parameter{(unknown.Count == 1 ? "" : "s")} {string.Join(", ", unknown.Select(name => $"'{name}'"))}; "
                    + $"its parameters: {string.Join(", ", known.Order(StringComparer.Ordinal))}.");
                continue;
            }

            try
            {
                // With MissingMemberHandling.Error a name the step model cannot bind fails here,
                // not silently. Conversion errors and exceptions thrown by property setters also
                // land here. Each becomes an error for this step only, and the loop goes on with
                // the next input.
                JsonConvert.PopulateObject(values.ToString(), step, Populate);
            }
            catch (Exception exception)
            {
                errors.Add($"{where}: {exception.Message}");
                continue;
            }

            // Normal storage, then the pseudo-properties are put back in what was
            // asked for, so they round-trip alongside the stored state.
            JObject encoded = JObject.Parse(ImageLabRecipeCodec.ToRecipe("", [step]).Steps[0].ParametersJson);
            // The $ names are added after encoding, so they overwrite any property of the same
            // name the codec wrote. They are stored exactly as supplied.
            foreach (JProperty pseudo in changes.Properties().Where(property => property.Name.StartsWith('$')))
            {
                encoded[pseudo.Name] = pseudo.Value;
            }

            steps.Add(new ImageRecipeStep
            {
                TypeId = step.TypeId,
                Enabled = input.Enabled,
                ParametersJson = encoded.ToString(Formatting.None),
            });
        }

        return (steps, errors);
    }

    /// <summary>The property names a step model accepts from outside: settable public instance properties its base class does not define.</summary>
    private static HashSet<string> ParameterNames(ImageLabStep step) =>
    [
        .. SettableProperties(step.GetType()).Select(property => property.Name),
    ];

    /// <summary>
    /// Only public settable, non-indexed properties are offered. Properties declared on
    /// ImageLabStep itself are excluded. Properties marked with JsonIgnoreAttribute are excluded as
    /// well, since they would never be serialised.
    /// </summary>
    private static IEnumerable<System.Reflection.PropertyInfo> SettableProperties(Type type) =>
        type.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
            .Where(property => property.SetMethod is { IsPublic: true } &&
                property.GetIndexParameters().Length == 0 &&
                property.DeclaringType != typeof(ImageLabStep) &&
                !Attribute.IsDefined(property, typeof(JsonIgnoreAttribute)));

    /// <summary>A step's parameters as the serialised model reports them: every property at its current value or its declared default.</summary>
    private static JObject ParameterValues(ImageLabStep step)
    {
        // Enums are serialised by name and nulls are kept, so an unset optional still appears with
        // a null value.
        var serialiser = Newtonsoft.Json.JsonSerializer.Create(Readable);
        JObject all = JObject.FromObject(step, serialiser);
        HashSet<string> names = ParameterNames(step);
        // The serialiser emits every property, including those of the base class. Filtering by
        // ParameterNames keeps only what an intent may set.
        return new JObject(all.Properties().Where(property => names.Contains(property.Name)));
    }

    /// <summary>A step type, described per the level of detail asked for.</summary>
    public static object DescribeStepType(ImageLabStepRegistry.StepType type, bool parameters)
    {
        if (!parameters)
        {
            // A type id starting with "ext." is reported as a project step.
            return new
            {
                type = type.TypeId,
                name = type.DisplayName,
                category = type.Category,
                is_project_step = type.TypeId.StartsWith("ext.", StringComparison.Ordinal),
            };
        }

        // A fresh instance is used so that the values reported are the step's declared defaults.
        ImageLabStep step = type.Create();
        JObject defaults = ParameterValues(step);
        IReadOnlyList<StepParameterDescriptor> declared = StepParameterModel.For(step);

        return new
        {
            type = type.TypeId,
            name = type.DisplayName,
            category = type.Category,
            is_project_step = type.TypeId.StartsWith("ext.", StringComparison.Ordinal),
            input = step.Layers.Input.ToString(),
            output = step.Layers.Output.ToString(),
            parameters = declared.Select(descriptor => Describe(descriptor, defaults[descriptor.Name])).ToList(),

            // Members outside the declared metadata are still values an intent can carry.
            other_parameters = defaults.Properties()
                .Where(property => declared.All(descriptor => descriptor.Name != property.Name))
                .Select(property => new { name = property.Name, value = Element(property.Value), declared = false })
                .ToList() is { Count: > 0 } others ? others : null,
        };
    }

    private static object Describe(StepParameterDescriptor descriptor, JToken value)
    {
        // Nullable types are unwrapped, so an int? is reported as "integer". Its optionality comes
        // from IsNullable instead.
        Type type = Nullable.GetUnderlyingType(descriptor.Property.PropertyType) ?? descriptor.Property.PropertyType;
        string[] choices = type.IsEnum
            ? Enum.GetNames(type)
            : descriptor.Choices.Count > 0 ? [.. descriptor.Choices.Select(choice => choice.ToString())] : null;

        return new
        {
            name = descriptor.Name,
            label = descriptor.Label,
            type = TypeName(type, descriptor),
            description = descriptor.Description,
            unit = descriptor.Unit,
            min = descriptor.Min,
            max = descriptor.Max,
            step = descriptor.Step,
            choices,
            optional = descriptor.Optional || descriptor.IsNullable ? true : (bool?)null,
            shown_when = descriptor.Conditions.Count > 0
                ? descriptor.Conditions.Select(condition => condition.Property.Name + " = " + string.Join(" or ", condition.Values)).ToArray()
                : null,
            items = descriptor.List is not null
                ? [.. descriptor.List.ItemParameters.Select(item => Describe(item, null))]
                : ItemType(type) is { } item ? DescribeItem(item) : null,
            @default = Element(value),
        };
    }

    private static Type ItemType(Type type)
    {
        // String implements IEnumerable<char>, so it is excluded here to keep text from being
        // reported as a list.
        if (type == typeof(string))
        {
            return null;
        }
        if (type.IsArray)
        {
            return type.GetElementType();
        }
        // The type itself is appended because GetInterfaces on IEnumerable<T> does not include
        // IEnumerable<T>. List<T> is found through its interfaces.
        return type.GetInterfaces().Append(type).FirstOrDefault(candidate =>
            candidate.IsGenericType && candidate.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.GetGenericArguments()[0];
    }

    private static object[] DescribeItem(Type item) =>
        [.. SettableProperties(item).Select(property =>
        {
            Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            return new
            {
                name = property.Name,
                type = SimpleTypeName(type),
                choices = type.IsEnum ? Enum.GetNames(type) : null,
                optional = Nullable.GetUnderlyingType(property.PropertyType) is not null ? true : (bool?)null,
            };
        })];

    private static string SimpleTypeName(Type type)
    {
        // Enums are checked before the primitive tests because an enum type never equals those
        // types.
        if (type.IsEnum) return "choice";
        return type == typeof(bool) ? "boolean"
            : type == typeof(int) || type == typeof(long) ? "integer"
            : type == typeof(double) || type == typeof(float) || type == typeof(decimal) ? "number"
            : type == typeof(string) ? "text"
            : ItemType(type) is not null ? "list" : "object";
    }

    private static string TypeName(Type type, StepParameterDescriptor descriptor)
    {
        // List shapes are checked first, so a list of layers or colours is still reported as a
        // list.
        if (descriptor.List is not null || ItemType(type) is not null)
        {
            return "list of objects";
        }
        // A layer is reported by its JSON shape so that the caller can write one directly.
        if (descriptor.Editor == StepParameterEditor.Layer || type == typeof(LayerReference))
        {
            return "layer (object {\"Name\": \"<layer name>\"}, Name null for automatic)";
        }
        if (descriptor.Editor == StepParameterEditor.Color)
        {
            return "color (#rrggbb)";
        }
        if (type.IsEnum)
        {
            return "choice";
        }
        if (type == typeof(bool))
        {
            return "boolean";
        }
        if (type == typeof(int) || type == typeof(long))
        {
            return "integer";
        }
        if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
        {
            return "number";
        }
        if (type == typeof(string))
        {
            // A string whose editor is FilePath is reported as a file path; other strings are
            // plain text.
            return descriptor.Editor == StepParameterEditor.File ? "file path" : "text";
        }
        // Any type not mapped above falls back to its CLR name.
        return type.Name;
    }

    // Converts a JSON.NET token into a System.Text.Json element through its compact text.
    private static JsonElement? Element(JToken token) => token is null
        ? null
        : JsonDocument.Parse(token.ToString(Formatting.None)).RootElement.Clone();

    /// <summary>
    /// A recipe in readable form: its steps with their parameters filled in from the
    /// step models, unknown step types, warnings and whether it carries code.
    /// </summary>
    public static object DescribeRecipe(ImageRecipe recipe, bool builtIn, ImageLabStepRegistry registry, bool includeCode)
    {
        // Load is used only for its report of unknown types, missing steps and warnings. The steps
        // themselves are described from the stored rows.
        RecipeLoadResult loaded = ImageLabRecipeCodec.Load(recipe, registry);

        return new
        {
            // A built-in recipe's identifier is a place, not an id: it only resolves
            // through the prefix.
            id = builtIn ? BuiltInPrefix + recipe.Name : recipe.Identifier,
            name = recipe.Name,
            built_in = builtIn,
            updated_at = builtIn ? (DateTimeOffset?)null : recipe.UpdatedAt,
            steps = recipe.Steps
                .Where(step => step.TypeId != "$layers")
                .Select(step =>
                {
                    string type = step.TypeId;
                    // A type id that is in neither the built-in nor the project step lists gets a
                    // null name.
                    string name = registry.All.FirstOrDefault(candidate => candidate.TypeId == step.TypeId)?.DisplayName
                        ?? registry.ProjectSteps.FirstOrDefault(candidate => candidate.TypeId == step.TypeId)?.DisplayName;

                    return new
                    {
                        type,
                        name,
                        enabled = step.Enabled,
                        parameters = Element(ReadableParameters(step, registry, includeCode)),
                    };
                })
                .ToList(),
            unknown_step_type_ids = loaded.UnknownTypeIds.Count == 0 ? null : loaded.UnknownTypeIds,
            missing_steps = loaded.MissingStepsMessage(),
            warnings = loaded.Warnings.Count == 0 ? null : loaded.Warnings,

            // Recipes carrying code are flagged for the operator's approval.
            requires_operator_approval = CarriesCode(recipe) ? true : (bool?)null,
        };
    }

    private static JObject ReadableParameters(ImageRecipeStep stored, ImageLabStepRegistry registry, bool includeCode)
    {
        JObject values;
        try
        {
            // Blank stored parameters are read as an empty object, so the step shows its defaults.
            values = JObject.Parse(string.IsNullOrWhiteSpace(stored.ParametersJson) ? "{}" : stored.ParametersJson);
        }
        catch (Newtonsoft.Json.JsonException)
        {
            return new JObject
            {
                // A damaged row is still worth showing as found.
                ["$unreadable"] = stored.ParametersJson,
            };
        }

        // Pseudo-properties are kept out of the step model and put back as stored.
        if (registry.CreateStep(stored.TypeId) is { } step)
        {
            try
            {
                // Unlike Populate, these settings do not fail on unknown members. A stored row
                // carrying a property the model no longer has is therefore still shown filled.
                JsonConvert.PopulateObject(
                    new JObject(values.Properties().Where(property => !property.Name.StartsWith('$'))).ToString(),
                    step,
                    new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
                JObject filled = ParameterValues(step);
                // The $ names go back on top of the filled values, as they were stored.
                foreach (JProperty pseudo in values.Properties().Where(property => property.Name.StartsWith('$')))
                {
                    filled[pseudo.Name] = pseudo.Value;
                }
                values = filled;
            }
            catch (Exception)
            {
                // A shape the serialiser will not read back is shown as stored.
            }
        }

        // Only an object-valued $source is reduced to its member names. Any other shape is
        // returned untouched.
        if (!includeCode && values["$source"] is JObject script)
        {
            // Only the member names; the code itself is given only when asked for.
            values["$source"] = new JArray(script.Properties().Select(property => property.Name));
        }

        return values;
    }

    /// <summary>A step as it was supplied or is on display, in the same readable form as its recipe.</summary>
    public static object DescribeStep(ImageLabStep step) =>
        new { type = step.TypeId, name = step.DisplayName, enabled = step.Enabled, parameters = Element(ParameterValues(step)) };

    /// <summary>The outcome of a run, including stages that failed.</summary>
    public static object DescribeRun(ImageLabRunResult run) => new
    {
        final_width = run.FinalStack.Width,
        final_height = run.FinalStack.Height,
        millimetres_per_pixel_x = run.FinalStack.MillimetersPerPixelX,
        millimetres_per_pixel_y = run.FinalStack.MillimetersPerPixelY,
        error = run.Stages.FirstOrDefault(stage => stage.Error is not null)?.Error,
        measurements = run.Stages.SelectMany(stage => stage.Metrics).Select(Metric).ToList(),
        texts = run.Stages.SelectMany(stage => stage.Texts)
            .Select(text => new { id = text.Id, label = text.Label, text = text.Text })
            .ToList() is { Count: > 0 } texts ? texts : null,
        memory_note = run.MemoryNote,
        stages = Stages(run.Stages),
    };

    /// <summary>Stages as the pipeline produced them, with the runner's notes per stage.</summary>
    public static object DescribeStages(IReadOnlyList<ImageLabStageResult> stages) => new
    {
        error = stages.FirstOrDefault(stage => stage.Error is not null)?.Error,
        measurements = stages.SelectMany(stage => stage.Metrics).Select(Metric).ToList(),
        stages = Stages(stages),
    };

    /// <summary>
    /// The stage whose instance id is "source" is left out, so only recipe steps are listed.
    /// </summary>
    private static List<object> Stages(IReadOnlyList<ImageLabStageResult> stages) => stages
        .Where(stage => stage.StepInstanceId != "source")
        .Select(stage => (object)new
        {
            // Duration is rounded to a tenth of a millisecond, so 12.345 ms is reported as 12.3.
            step = stage.StepName,
            ms = Math.Round(stage.Duration.TotalMilliseconds, 1),
            image_width = stage.ImageWidth,
            image_height = stage.ImageHeight,
            measurements = stage.Metrics.Count == 0 ? null : stage.Metrics.Select(Metric).ToList(),
            warnings = stage.Warnings.Count == 0 ? null : stage.Warnings,
            overlays = stage.Overlays.Count == 0 ? null : stage.Overlays.Select(overlay => new { overlay = overlay.Label, polygons = overlay.Polygons.Count }).ToList(),
            histograms = stage.Histograms.Count == 0 ? null : stage.Histograms.Select(histogram => histogram.Label).ToList(),
            texts = stage.Texts.Count == 0 ? null : stage.Texts.Select(text => new { id = text.Id, label = text.Label, text = text.Text }).ToList(),
            saved_images = stage.SavedImages.Count == 0 ? null : stage.SavedImages.Select(saved => new { id = saved.Id, label = saved.Label, width = saved.Layer.Width, height = saved.Layer.Height }).ToList(),
            error = stage.Error,
        })
        .ToList();

    private static object Metric(ImageLabMetric metric) => new
    {
        id = metric.Id,
        label = metric.Label,

        // Non-finite values (NaN, infinity) are reported as absent.
        value = double.IsFinite(metric.Value) ? metric.Value : (double?)null,
        unit = metric.Unit,
        decimals = metric.Decimals,
        unreliable = metric.Unreliable ? true : (bool?)null,
    };
}
