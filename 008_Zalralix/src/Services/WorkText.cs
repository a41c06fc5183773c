using System.Text.RegularExpressions;
using Microsoft.Extensions.Localization;

namespace Zalralix.Services;

/// <summary>
/// Says the background work the interface reports in words a reader of the screen understands.
///
/// The work is recorded in English; the fixed sentences are looked up in the interface's own
/// language resources here.
///
/// Only the fixed sentences are matched. Anything else is returned as it stands, because the
/// name inside it is the user's data rather than the software's.
/// </summary>
public static partial class WorkText
{
    public static string For(string work, IStringLocalizer localizer)
    {
        // The patterns are anchored, so only text that is exactly one of the recorded English
        // sentences is translated. The captured name is passed through untranslated.
        Match whole = ImportPattern().Match(work);
        if (whole.Success)
        {
            return (string)localizer["import of {0}", whole.Groups[1].Value];
        }

        Match window = JobWindowPattern().Match(work);
        if (window.Success)
        {
            // The word and the quotes around the name are both ours, so both are said in the
            // reader's language.
            return (string)localizer["workflow window \"{0}\"", window.Groups[1].Value];
        }

        // Anything unmatched is returned as it stands, in English or the user's own words.
        return work;
    }

    [GeneratedRegex(@"^import of (.+)$")]
    private static partial Regex ImportPattern();

    /// <summary>
    /// The recorded text uses single quotes. The translated sentence carries its own quotes inside
    /// the resource string.
    /// </summary>
    [GeneratedRegex(@"^job window '(.+)'$")]
    private static partial Regex JobWindowPattern();
}
