/*
 * Describes the public properties a type marks with StepParameterAttribute or
 * StepParameterListAttribute, and reads, parses and writes their values on target objects through
 * reflection. StepParameterModel.For builds the descriptor list once per type and caches it. Build
 * turns each marked property into a StepParameterDescriptor. A list property gets a nested
 * StepParameterList whose item parameters come from the same cached model. Descriptors carry
 * VisibleWhen conditions, which are checked against the same target's current property values.
 * Rows then lays out the visible descriptors, putting two adjacent half-width parameters on one
 * row.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using Zalralix.ImageLab;

namespace Zalralix.Services.ImageLab.Parameters;

public sealed class StepParameterDescriptor
{
    public required PropertyInfo Property { get; init; }
    public required string Label { get; init; }
    public string? Description { get; init; }
    public string? Unit { get; init; }
    public string? Placeholder { get; init; }

    public required StepParameterEditor Editor { get; init; }
    public double? Min { get; init; }
    public double? Max { get; init; }
    public double? Step { get; init; }
    public bool HalfWidth { get; init; }
    public string? Group { get; init; }
    public string? CustomEditor { get; init; }
    public string? FileFilter { get; init; }
    public bool Optional { get; init; }
    /// <summary>
    /// Scalar descriptors overwrite this with the attribute's Layers value, so only list
    /// descriptors keep this default.
    /// </summary>
    public LayerKind LayerKinds { get; init; } = (LayerKind.Image | LayerKind.Raw);

    /// <summary>
    /// For enum properties this holds every value of the enum, and it stays empty for other types.
    /// </summary>
    public IReadOnlyList<object> Choices { get; init; } = Array.Empty<object>();
    public IReadOnlyList<StepParameterCondition> Conditions { get; init; } = Array.Empty<StepParameterCondition>();
    public StepParameterList? List { get; init; }
    public bool IsNullable { get; init; }
    public string Name => Property.Name;

    public object? GetValue(object target) => Property.GetValue(target);

    /// <summary>
    /// Every condition must hold, so a parameter with no conditions is always visible.
    /// </summary>
    public bool IsVisible(object target) => Conditions.All(condition => condition.IsMet(target));

    /// <summary>
    /// Floating and decimal values are formatted with the invariant culture because SetFromText
    /// parses with it. For example, 0.5 becomes "0.5" even under a culture that writes commas, so
    /// the text round-trips. Null gives an empty string.
    /// </summary>
    public string AsText(object target)
    {
        var value = GetValue(target);
        return value switch
        {
            null => "",
            double d => d.ToString(CultureInfo.InvariantCulture),
            float f => f.ToString(CultureInfo.InvariantCulture),
            decimal m => m.ToString(CultureInfo.InvariantCulture),
            _ => value.ToString() ?? ""
        };
    }

    /// <summary>
    /// Only a boxed true counts, so null or any non-bool value reads as false.
    /// </summary>
    public bool AsBool(object target) => GetValue(target) is true;

    /// <summary>
    /// The nullable check comes first, so blank text clears only nullable properties. For a
    /// non-nullable number, blank text fails to parse and leaves the value unchanged.
    /// </summary>
    public void SetFromText(object target, string text)
    {
        var type = Nullable.GetUnderlyingType(Property.PropertyType) ?? Property.PropertyType;

        if (IsNullable && string.IsNullOrWhiteSpace(text))
        {
            Property.SetValue(target, null);
            return;
        }

        if (type == typeof(string))
        {
            Property.SetValue(target, text ?? "");
            return;
        }

        if (type == typeof(bool))
        {
            // Text that does not parse writes false rather than leaving the old value.
            Property.SetValue(target, bool.TryParse(text, out var b) && b);
            return;
        }

        if (type.IsEnum)
        {
            // Text that does not parse leaves the property unchanged.
            if (Enum.TryParse(type, text, ignoreCase: true, out var e))
            {
                Property.SetValue(target, e);
            }

            return;
        }

        // Any type not handled above is treated as numeric. Text that is not an invariant-culture
        // number leaves the property unchanged.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
        {
            return;
        }

        // Clamping happens on the double before conversion. With Min 0 and Max 10, "12.7" stores
        // 10 and "-3" stores 0.
        if (Min is { } min)
        {
            d = Math.Max(min, d);
        }

        if (Max is { } max)
        {
            d = Math.Min(max, d);
        }

        Property.SetValue(target, ConvertNumber(type, d));
    }

    public void SetValue(object target, object? value) => Property.SetValue(target, value);

    public string? AsLayerName(object target) => (GetValue(target) as LayerReference)?.Name;

    /// <summary>
    /// Null selects LayerReference.Automatic; any other name, including an empty one, becomes a
    /// reference to that layer.
    /// </summary>
    public void SetLayerName(object target, string? name) =>
        Property.SetValue(target, name is null ? LayerReference.Automatic : LayerReference.To(name));

    private static object ConvertNumber(Type type, double number)
    {
        // Math.Round uses round-half-to-even here, so 2.5 stores 2 and 3.5 stores 4. Types not
        // listed receive the double unchanged.
        if (type == typeof(int)) return (int)Math.Round(number);
        if (type == typeof(long)) return (long)Math.Round(number);
        if (type == typeof(float)) return (float)number;
        if (type == typeof(decimal)) return (decimal)number;
        return number;
    }
}

public sealed class StepParameterList
{
    public required Type ItemType { get; init; }
    public required string AddLabel { get; init; }
    public string? ItemTitleProperty { get; init; }
    public bool AllowAdd { get; init; }
    public bool AllowRemove { get; init; }
    public int MaxItems { get; init; }
    public required IReadOnlyList<StepParameterDescriptor> ItemParameters { get; init; }
    /// <summary>
    /// Returns an empty array when the property holds null.
    /// </summary>
    public IList Items(object target) => (IList?)ItemsProperty.GetValue(target) ?? Array.Empty<object>();
    public required PropertyInfo ItemsProperty { get; init; }

    /// <summary>
    /// Falls back to the 1-based position, so index 0 gives "1". This fallback applies when no
    /// title property is set, when the item type has no property by that name, or when its value is
    /// null.
    /// </summary>
    public string ItemTitle(object item, int index) =>
        ItemTitleProperty is null
            ? $"{index + 1}"
            : ItemType.GetProperty(ItemTitleProperty)?.GetValue(item)?.ToString() ?? $"{index + 1}";

    /// <summary>
    /// Activator.CreateInstance(Type) needs a public parameterless constructor, or a value type.
    /// </summary>
    public object CreateItem() => Activator.CreateInstance(ItemType)!;
}

public sealed class StepParameterCondition
{
    public required PropertyInfo Property { get; init; }
    public required IReadOnlyList<object> Values { get; init; }

    /// <summary>
    /// Matching uses object.Equals, so a boxed int never equals an enum value. BuildConditions
    /// coerces the listed values for that reason.
    /// </summary>
    public bool IsMet(object target)
    {
        var current = Property.GetValue(target);
        return Values.Any(value => Equals(value, current));
    }
}

public static class StepParameterModel
{
    /// <summary>
    /// Keyed by inspected type. GetOrAdd may run Build more than once for a type under concurrent
    /// first calls, but only one result is kept.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, IReadOnlyList<StepParameterDescriptor>> Cache = new();

    public static IReadOnlyList<StepParameterDescriptor> For(object target) => For(target.GetType());

    public static IReadOnlyList<StepParameterDescriptor> For(Type type) => Cache.GetOrAdd(type, Build);

    /// <summary>
    /// For visible parameters A, B and C (all half-width) followed by D (full width), the result is
    /// [A, B], [C], [D]. A half-width parameter that follows a full-width row starts its own row.
    /// </summary>
    public static List<List<StepParameterDescriptor>> Rows(object target)
    {
        var rows = new List<List<StepParameterDescriptor>>();
        foreach (var parameter in For(target).Where(parameter => parameter.IsVisible(target)))
        {
            var lastRow = rows.Count > 0 ? rows[^1] : null;
            if (parameter.HalfWidth && lastRow is { Count: 1 } &&
                lastRow[0].HalfWidth)
            {
                lastRow.Add(parameter);
            }
            else
            {
                rows.Add([parameter]);
            }
        }

        return rows;
    }

    private static IReadOnlyList<StepParameterDescriptor> Build(Type type)
    {
        var entries = new List<(int Order, int Index, StepParameterDescriptor Descriptor)>();
        var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
        for (var i = 0; i < properties.Length; i++)
        {
            var property = properties[i];
            // The list attribute wins over the scalar attribute. A list-marked property is never
            // treated as a scalar, even when BuildList rejects it. List properties also need no
            // setter.
            if (property.GetCustomAttribute<StepParameterListAttribute>() is { } listAttribute)
            {
                var list = BuildList(type, property, listAttribute);
                if (list is not null)
                {
                    entries.Add((listAttribute.Order, i, list));
                }

                continue;
            }

            // Scalar parameters need both a getter and a setter, because values are written back
            // through SetValue.
            if (property.GetCustomAttribute<StepParameterAttribute>() is not { } attribute ||
                !property.CanRead || !property.CanWrite)
            {
                continue;
            }

            entries.Add((attribute.Order, i, BuildScalar(type, property, attribute)));
        }

        // Parameters are sorted by the attribute's Order. Ties keep their position in the
        // reflection property array.
        return
            entries
                .OrderBy(entry => entry.Order)
                .ThenBy(entry => entry.Index)
                .Select(entry => entry.Descriptor)
                .ToList();
    }

    private static StepParameterDescriptor BuildScalar(
        Type owner,
        PropertyInfo property,
        StepParameterAttribute attribute)
    {
        var underlyingType = Nullable.GetUnderlyingType(property.PropertyType);
        var type = underlyingType ?? property.PropertyType;
        return new StepParameterDescriptor
        {
            Property = property,
            Label = attribute.Label,
            Description = attribute.Description,
            Unit = attribute.Unit,
            Placeholder = attribute.Placeholder,
            Editor = ResolveEditor(attribute.Editor, type),
            Min = double.IsNaN(attribute.Min) ? null : attribute.Min,
            Max = double.IsNaN(attribute.Max) ? null : attribute.Max,
            Step = double.IsNaN(attribute.Step) ? null : attribute.Step,
            HalfWidth = attribute.HalfWidth,
            Group = attribute.Group,
            CustomEditor = attribute.CustomEditor,
            FileFilter = attribute.FileFilter,
            LayerKinds = attribute.Layers,
            Optional = attribute.Optional,
            IsNullable = underlyingType is not null,
            Choices = type.IsEnum
                ? Enum.GetValues(type).Cast<object>().ToList()
                : new List<object>(),
            Conditions = BuildConditions(owner, property)
        };
    }

    /// <summary>
    /// Takes the first generic argument as the item type, so List&lt;Foo&gt; gives Foo. Returns
    /// null unless the property type is generic and implements IList.
    /// </summary>
    private static StepParameterDescriptor? BuildList(
        Type owner,
        PropertyInfo property,
        StepParameterListAttribute attribute)
    {
        var itemType = property.PropertyType.IsGenericType
            ? property.PropertyType.GetGenericArguments().FirstOrDefault()
            : null;
        if (itemType is null || !typeof(IList).IsAssignableFrom(property.PropertyType))
        {
            return null;
        }

        return new StepParameterDescriptor
        {
            Property = property,
            Label = attribute.Label,
            Editor = StepParameterEditor.Auto,
            Group = attribute.Group,
            Conditions = BuildConditions(owner, property),
            List = new StepParameterList
            {
                ItemType = itemType,
                ItemsProperty = property,
                AddLabel = attribute.AddLabel ?? "Add " + attribute.Label.ToLowerInvariant(),
                ItemTitleProperty = attribute.ItemTitleProperty,
                AllowAdd = attribute.AllowAdd,
                AllowRemove = attribute.AllowRemove,
                MaxItems = attribute.MaxItems,
                ItemParameters = For(itemType)
            }
        };
    }

    /// <summary>
    /// A VisibleWhen attribute naming a property that the owner type lacks is skipped silently. The
    /// remaining conditions must all hold.
    /// </summary>
    private static IReadOnlyList<StepParameterCondition> BuildConditions(Type owner, PropertyInfo property)
    {
        var conditions = new List<StepParameterCondition>();
        foreach (var condition in property.GetCustomAttributes<VisibleWhenAttribute>())
        {
            if (owner.GetProperty(condition.PropertyName) is not { } controlling)
            {
                continue;
            }

            conditions.Add(new StepParameterCondition
            {
                Property = controlling,
                Values = condition.Values.Select(value => Coerce(controlling.PropertyType, value)).ToList()
            });
        }

        return conditions;
    }

    /// <summary>
    /// For enum or nullable-enum controlling properties, values of another type (for example, an
    /// int) are converted to that enum. Any other value passes through unchanged.
    /// </summary>
    private static object Coerce(Type target, object value)
    {
        var targetType = Nullable.GetUnderlyingType(target) ?? target;
        return targetType.IsEnum && value.GetType() != targetType
            ? TryCreateEnum(targetType, value)
            : value;
    }

    /// <summary>
    /// An explicitly requested editor always wins. Otherwise the editor is chosen by type, and
    /// anything unrecognised falls back to Number, matching SetFromText's numeric fallback.
    /// </summary>
    private static StepParameterEditor ResolveEditor(StepParameterEditor requested, Type type)
    {
        if (requested != StepParameterEditor.Auto)
        {
            return requested;
        }

        if (type == typeof(bool))
        {
            return StepParameterEditor.Toggle;
        }

        if (type.IsEnum)
        {
            return StepParameterEditor.Choice;
        }

        if (type == typeof(LayerReference))
        {
            return StepParameterEditor.Layer;
        }

        if (type == typeof(string))
        {
            return StepParameterEditor.Text;
        }

        return StepParameterEditor.Number;
    }

    /// <summary>
    /// When Enum.ToObject throws, the raw value is kept. The condition then matches only if the
    /// current value equals it as is.
    /// </summary>
    static object TryCreateEnum(Type targetType, object value)
    {
        try
        {
            return Enum.ToObject(targetType, value);
        }
        catch (Exception)
        {
            return value;
        }
    }
}
