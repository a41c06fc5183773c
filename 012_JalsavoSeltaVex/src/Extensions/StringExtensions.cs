namespace Jalsavo.SeltaVex.Extensions;

/// <summary>
/// Contains extension methods for the <see cref="String"/> and <see cref="object"/> type.
/// </summary>
public static class StringExtensions
{
    /// <summary>
    /// Returns the invariant culture string representation of an object supporting the <see cref="IFormattable"/> interface, otherwise its plain string representation or empty string for null.
    /// </summary>
    public static string ToStringNullSafe(this object value)
        => value is IFormattable formattable ? formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture) : $"{value}";

    /// <summary>
    /// Converts the first character to lowercase leaving the rest unchanged. 
    /// </summary>
    /// <param name="value">The string value to cast.</param>
    /// <returns>Returns the string cast to Lower Camel Case.</returns>
    public static string ToLowerCamelCase(this string value) => $"{value.Substring(0, 1).ToLower()}{value.AsSpan(1)}";

    /// <summary>
    /// Converts the first character to uppercase leaving the rest unchanged. 
    /// </summary>
    /// <param name="value">The string value to cast.</param>
    /// <returns>Returns the string cast to Upper Camel Case.</returns>
    public static string ToUpperCamelCase(this string value) => $"{value.Substring(0, 1).ToUpper()}{value.AsSpan(1)}";
}
