namespace Zalralix.Porters;

/// <summary>
/// The value types a config field or table column can declare.
/// </summary>
public enum PorterValueType
{
    /// <summary>A number (C# <c>double</c>); no integrality requirement.</summary>
    Number,
    /// <summary>A whole number (C# <c>long</c>).</summary>
    Integer,
    /// <summary>A string.</summary>
    Text,
    /// <summary>An instant — a <c>DateTimeOffset</c>.</summary>
    Date,
    /// <summary>A boolean.</summary>
    Boolean,
    /// <summary>An array of numbers (C# <c>double[]</c>), e.g. a column of measurement values.</summary>
    NumberArray,
    /// <summary>One binary file.</summary>
    File,
    /// <summary>One overlay heightmap — a regular (columnar) or triangular CSV grid.</summary>
    Heightmap
}
