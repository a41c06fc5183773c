/*
 * Replaces one character in a string by index, returning a new string; null input or an
 * out-of-range index throws.
 */
namespace Jalsavo.SeltaVex.Helpers;

public static class StringHelpers
{

   public static string ReplaceCharAtIndex(this string input, int index, char newChar)
   {
      ArgumentNullException.ThrowIfNull(input);

      if (index < 0 || index >= input.Length)
         throw new ArgumentOutOfRangeException(nameof(index));
      return input[..index] + newChar + input[(index + 1)..];
   }
}
