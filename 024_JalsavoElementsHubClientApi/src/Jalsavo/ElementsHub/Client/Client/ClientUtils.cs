/*
 * Formats values for paths, queries and headers as culture-independent strings, and picks the
 * Content-Type and Accept headers from the media types an operation lists. ParameterToString
 * recurses into collections, and ParameterToMultiMap uses it to expand lists under the "multi"
 * format.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace Jalsavo.ElementsHub.Client.Client;

/// <summary>Formatting of request values and header selection.</summary>
public static class ClientUtils
{
    /// <summary>
    /// Dates as ISO 8601, enums by their wire name, lists comma-separated, the rest invariant.
    /// </summary>
    public static string ParameterToString(object obj, IReadableConfiguration configuration = null)
    {
        switch (obj)
        {
            case null:
                return string.Empty;
            case DateTime dateTime:
                return dateTime.ToString("o", CultureInfo.InvariantCulture);
            case DateTimeOffset dateTimeOffset:
                return dateTimeOffset.ToString("o", CultureInfo.InvariantCulture);
            // Lowercase, because bool.ToString gives "True" and "False".
            case bool boolean:
                return boolean ? "true" : "false";
            // Uses the EnumMember value when there is one, so ApplyAndRestart becomes
            // applyAndRestart. A combined flags value has no single field, so GetField returns
            // null and the ToString name is used.
            case Enum value:
                return value.GetType().GetField(value.ToString())?.GetCustomAttribute<EnumMemberAttribute>()?.Value ?? value.ToString();
            case string text:
                return text;
            // Items are formatted recursively and joined with commas, so [1, 2] gives "1,2" and
            // [1, null] gives "1,".
            case ICollection collection:
                return string.Join(",", collection.Cast<object>().Select(item => ParameterToString(item, configuration)));
            default:
                return Convert.ToString(obj, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A list under "multi" gives one entry per item; anything else one entry.
    /// </summary>
    public static Multimap<string, string> ParameterToMultiMap(string collectionFormat, string name, object value)
    {
        Multimap<string, string> parameters = new();
        // Any other format, or a value that is not a collection, gives one entry, and a list then
        // becomes its comma-joined string.
        if (value is ICollection collection && collectionFormat == "multi")
        {
            foreach (object item in collection)
                parameters.Add(name, ParameterToString(item));
        }
        else
        {
            parameters.Add(name, ParameterToString(value));
        }

        return parameters;
    }

    /// <summary>
    /// Matches application/json with any parameters, such as "application/json; charset=utf-8", and
    /// any +json type, such as application/problem+json.
    /// </summary>
    public static bool IsJsonMime(string mime) =>
        mime != null && (mime.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) || mime.EndsWith("+json", StringComparison.OrdinalIgnoreCase));

    /// <summary>JSON when offered, else the first type; null for none.</summary>
    public static string SelectHeaderContentType(string[] contentTypes) =>
        contentTypes.Length == 0 ? null : contentTypes.FirstOrDefault(IsJsonMime) ?? contentTypes[0];

    /// <summary>
    /// If any listed type is JSON, only application/json is sent, so [application/octet-stream,
    /// application/json] gives application/json. Otherwise all the types are joined with commas.
    /// </summary>
    public static string SelectHeaderAccept(string[] accepts) =>
        accepts.Length == 0 ? null : accepts.Any(IsJsonMime) ? "application/json" : string.Join(",", accepts);
}
