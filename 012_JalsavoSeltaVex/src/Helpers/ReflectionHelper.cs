/*
 * Collects the values of a type's public constants, including inherited ones, as strings; a null
 * constant becomes an empty string.
 */
using System.Reflection;

namespace Jalsavo.SeltaVex.Helpers;

public class ReflectionHelper
{
   public static string[] GetConstantValues<T>()
   {
      return typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
         .Where(f => f != null && f.IsLiteral && !f.IsInitOnly)
         .Select(f => f.GetRawConstantValue()?.ToString() ?? string.Empty)
         .ToArray();
   }
}
