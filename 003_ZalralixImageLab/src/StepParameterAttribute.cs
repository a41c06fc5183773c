namespace Zalralix.ImageLab;

/// <summary>How a property is edited; Auto follows the type.</summary>
public enum StepParameterEditor
{
    Auto,
    Number,
    Slider,
    Toggle,
    Choice,
    Text,
    Color,
    File,
    Layer,
    Custom,
}

/// <summary>Marks a public property of a step as one of its parameters.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class StepParameterAttribute : Attribute
{
    public StepParameterAttribute(string label)
    {
        Label = label;
    }

    public string Label { get; }
    public string? Description { get; set; }

    /// <summary>The bounds for a number; NaN when unset.</summary>
    public double Min { get; set; } = double.NaN;

    /// <summary>
    /// Max and Step are NaN when unset, the same as Min.
    /// </summary>
    public double Max { get; set; } = double.NaN;
    public double Step { get; set; } = double.NaN;
    public string? Unit { get; set; }
    public string? Placeholder { get; set; }

    /// <summary>How it is edited; Auto reads the property type.</summary>
    public StepParameterEditor Editor { get; set; } = StepParameterEditor.Auto;

    /// <summary>The filter of a file picker.</summary>
    public string? FileFilter { get; set; }

    /// <summary>The kinds of layer a layer picker offers.</summary>
    public LayerKind Layers { get; set; } = LayerKind.Any;

    public bool Optional { get; set; }
    public string? CustomEditor { get; set; }

    /// <summary>Parameters of one group are shown together, under the group's heading.</summary>
    public string? Group { get; set; }

    /// <summary>True when the parameter may share a row with the next one.</summary>
    public bool HalfWidth { get; set; }
    public int Order { get; set; }
}

/// <summary>Marks a public property of a step as a list parameter whose items can be edited.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class StepParameterListAttribute : Attribute
{
    public StepParameterListAttribute(string label)
    {
        Label = label;
    }

    public string Label { get; }

    /// <summary>The property of an object item that is shown as its title.</summary>
    public string? ItemTitleProperty { get; set; }

    /// <summary>The label for adding an item.</summary>
    public string? AddLabel { get; set; }
    /// <summary>
    /// Presumably zero means no limit.
    /// </summary>
    public int MaxItems { get; set; }
    public bool AllowAdd { get; set; } = true;
    public bool AllowRemove { get; set; } = true;
    public string? Group { get; set; }
    public int Order { get; set; }
}

/// <summary>Shows a parameter only while another parameter has one of the listed values.</summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
public sealed class VisibleWhenAttribute : Attribute
{
    /// <summary>
    /// Values are compared against the other property's current value; several attributes may be
    /// stacked on one property.
    /// </summary>
    public VisibleWhenAttribute(string propertyName, params object?[] values)
    {
        PropertyName = propertyName;
        Values = values;
    }

    public string PropertyName { get; }
    public IReadOnlyList<object?> Values { get; }
}

/// <summary>Gives an enum value the label its choice is shown under, instead of its name.</summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class StepChoiceAttribute : Attribute
{
    public StepChoiceAttribute(string label)
    {
        Label = label;
    }

    public string Label { get; }
}
