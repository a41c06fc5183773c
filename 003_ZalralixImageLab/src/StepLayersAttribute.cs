namespace Zalralix.ImageLab;

/// <summary>How a step uses the layer stack: its input and what it does with its result.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class StepLayersAttribute : Attribute
{
    /// <summary>The kinds of layer the step can work on.</summary>
    public LayerKind Input { get; set; } = LayerKind.Any;

    /// <summary>The kind of layer the step's result is.</summary>
    public LayerKind OutputKind { get; set; } = LayerKind.Image;

    /// <summary>What happens to the result: written back to the input layer, added as a layer of its own, or added and made active.</summary>
    public LayerOutput Output { get; set; }

    /// <summary>The name of the new layer; the step's own name when unset.</summary>
    public string? OutputName { get; set; }

    /// <summary>False for a step that generates its input, such as a camera.</summary>
    public bool RequiresInput { get; set; } = true;
}

/// <summary>A reference to a layer by name, so that an automatic choice and a named one are the same value.</summary>
public sealed class LayerReference
{
    /// <summary>
    /// Null or empty both mean automatic.
    /// </summary>
    public string? Name { get; set; }

    /// <summary>True when the step should take the top layer of a kind; what "nothing selected" means.</summary>
    public bool IsAutomatic => string.IsNullOrEmpty(Name);

    /// <summary>
    /// A new instance is returned on every call, so changing one never affects another.
    /// </summary>
    public static LayerReference Automatic => new();

    public static LayerReference To(string name) => new() { Name = name };

    /// <summary>
    /// An automatic reference prints as an empty string.
    /// </summary>
    public override string ToString() => Name ?? "";
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class ImageLabStepInfoAttribute : Attribute
{
    public string? Id { get; set; }
    public string? Title { get; set; }
    public string? Icon { get; set; }
    public string? Category { get; set; }
    public string? Description { get; set; }
    public int Order { get; set; }
}

public static class StepMetadata
{
    public const string FallbackIcon = "puzzle";

    public static ImageLabStepInfoAttribute? InfoOf(Type type)
        => (ImageLabStepInfoAttribute?)Attribute.GetCustomAttribute(type, typeof(ImageLabStepInfoAttribute));

    public static string DefaultId(Type type) => InfoOf(type)?.Id ?? Kebab(TrimStepSuffix(type.Name));

    public static string DefaultTitle(Type type) => InfoOf(type)?.Title ?? Spaced(TrimStepSuffix(type.Name));

    public static string DefaultIcon(Type type) => InfoOf(type)?.Icon ?? FallbackIcon;

    /// <summary>
    /// One shared instance is returned for every undeclared step, so callers must not change it.
    /// </summary>
    private static readonly StepLayersAttribute Default = new();

    /// <summary>How a step uses the layers; one that declared nothing takes its input and writes its result back to it.</summary>
    public static StepLayersAttribute LayersOf(Type type)
        => (StepLayersAttribute?)Attribute.GetCustomAttribute(type, typeof(StepLayersAttribute)) ?? Default;

    /// <summary>What a value is called in a list: its attribute label, its name when it has none.</summary>
    public static string ChoiceLabel(object value)
    {
        var type = value.GetType();
        // A value with no enum name, such as a combination of flags, falls back to ToString, whose
        // result then matches no field.
        var name = Enum.GetName(type, value) ?? value.ToString() ?? "";
        var field = type.GetField(name);
        return (field is null ? null : (StepChoiceAttribute?)Attribute.GetCustomAttribute(field, typeof(StepChoiceAttribute)))?.Label ?? Spaced(name);
    }

    /// <summary>
    /// The Step suffix is trimmed only when something is left, so a type named Step keeps its name.
    /// </summary>
    private static string TrimStepSuffix(string name) => name.Length > 4 && name.EndsWith("Step", StringComparison.Ordinal) ? name[..^4] : name;

    public static string Kebab(string name)
    {
        var builder = new System.Text.StringBuilder(name.Length + 4);
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            // A dash goes only before an upper-case letter that follows a lower-case one, so runs
            // of capitals stay together: "HSVMask" → "hsvmask", "EdgeFind" → "edge-find".
            if (char.IsUpper(c) && i > 0 && !char.IsUpper(name[i - 1]))
            {
                builder.Append('-');
            }
            builder.Append(char.ToLowerInvariant(c));
        }
        return builder.ToString();
    }

    private static string Spaced(string name)
    {
        var builder = new System.Text.StringBuilder(name.Length + 4);
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            // A space is inserted under the same rule, and the first letter keeps its case:
            // "EdgeFind" → "Edge find".
            if (char.IsUpper(c) && i > 0 && !char.IsUpper(name[i - 1]))
            {
                builder.Append(' ');
                builder.Append(char.ToLowerInvariant(c));
            }
            else
            {
                builder.Append(c);
            }
        }
        return builder.ToString();
    }
}
