/*
 * Builds the texts a bundle delete shows about the workflow runs that read the bundle. One text
 * covers runs it marks as missing data, and the other covers runs whose open windows stop the
 * delete. Both hand the run count and a joined list of names to the plural helper.
 */
using Microsoft.Extensions.Localization;
using Zalralix.Helpers;

namespace Zalralix.Services.Jobs
{
    // What a bundle delete has to say about the workflow runs that read the bundle.
    public static class JobDeleteTexts
    {
        public static string RunsMarked(IStringLocalizer localizer, IReadOnlyCollection<string> runs)
        {
            // The count here is the full collection count, taken before Names drops repeated ids.
            return localizer.PluralFormat(
                runs.Count,
                "The workflow run {1} has readings here. It stays with its verdict and is marked as missing its measurement data until they are restored; its workflow template is not touched.",
                "The workflow runs {1} have readings here. They stay with their verdicts and are marked as missing their measurement data until they are restored; their workflow templates are not touched.",
                runs.Count, Names(localizer, runs)).Value;
        }

        public static string OpenRuns(IStringLocalizer localizer, IReadOnlyCollection<string> runs)
        {
            return localizer.PluralFormat(
                runs.Count,
                "The workflow run {1} is open in a window and holds readings here. Close its window first; nothing was deleted.",
                "The workflow runs {1} are open in windows and hold readings here. Close their windows first; nothing was deleted.",
                runs.Count, Names(localizer, runs)).Value;
        }

        private static string Names(IStringLocalizer localizer, IEnumerable<string> runs)
        {
            // Each id is wrapped by the localized quoting key and listed once, in the order it
            // first appears.
            return string.Join(", ", runs.Distinct().Select(run => localizer["\"{0}\"", run].Value));
        }
    }
}
