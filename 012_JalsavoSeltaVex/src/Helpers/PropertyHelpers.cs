/*
 * Finds a public instance property by name ignoring case, returning null when none matches.
 */
using System.Reflection;

namespace Jalsavo.SeltaVex.Helpers;

public static class PropertyHelpers
{
   public static PropertyInfo? GetPropertyCaseInsensitive(this Type type, string propertyName)
      => type.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
}
