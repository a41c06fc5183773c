using System.Text.RegularExpressions;

namespace Zalralix.Services.Jobs;

/// <summary>
/// Names a copy, so copies are told apart by name - "Name (Copy)", "Name (Copy 2)" -
/// without inventing identifiers for what the name already says.
/// </summary>
public static class JobTemplateNames
{
	/// <summary>
	/// An unused name in <paramref name="suffix"/>'s form: the bare copy when the
	/// name is free, "name (suffix 2)"... when it is not, and copying a copy replaces
	/// its suffix rather than nesting. Case-blind, as a name is matched elsewhere.
	/// </summary>
	public static string Unique(string name, string suffix, IEnumerable<string> existing)
	{
		HashSet<string> names = existing.ToHashSet(StringComparer.OrdinalIgnoreCase);
		// The regex strips a trailing "(Copy)" or "(Copy 7)" in any case, so copying "A (Copy 2)"
		// yields "A (Copy)" or the next free ordinal rather than "A (Copy 2) (Copy)".
		string stem = new Regex(@"\s*\(" + Regex.Escape(suffix) + @"(\s+\d+)?\)$", RegexOptions.IgnoreCase).Replace(name.Trim(), "");

		string candidate = $"{stem} ({suffix})";

		// Numbering starts at 2 because the bare suffix stands for the first copy. The loop ends
		// once a name is missing from the set.
		for (int ordinal = 2; names.Contains(candidate); ordinal++)
		{
			candidate = $"{stem} ({suffix} {ordinal})";
		}

		return candidate;
	}
}
