namespace Zalralix.Helpers;

using Microsoft.Extensions.Localization;
using Jalsavo.DataVault.Entities.Business.RecycleBin;
using System.Collections.Generic;
using System.Linq;

/// <summary>The outcome of a restore as words the user can read: how many measurements came back as copies beside ones imported again meanwhile, and which could not be restored and why. Null when there is nothing to report.</summary>
public static class RecycleRestoreMessages
{
    public static string For(RecycleRestoreResult result, IStringLocalizer localizer)
    {
        List<string> parts = [];

        if (result.RestoredAsCopies > 0)
        {
            parts.Add(localizer.Plural(result.RestoredAsCopies,
                "{0} measurement was imported again meanwhile; the restored one is a copy beside it.",
                "{0} measurements were imported again meanwhile; the restored ones are copies beside them."));
        }

        if (result.Failed.Count > 0)
        {
            // The count is passed twice: once to choose the spelling, and once as {0} in the text.
            parts.Add(localizer.PluralFormat(result.Failed.Count,
                "{0} measurement could not be restored and stays in the recycle bin: {1}",
                "{0} measurements could not be restored and stay in the recycle bin: {1}",
                result.Failed.Count, string.Join("; ", result.Failed.Select(failure => (failure.Name ?? failure.MeasurementId) + ": " + failure.Message))));
        }

        // Sentences are joined with a space, in fixed order: copies first, then failures.
        return parts.Count == 0 ? null : string.Join(" ", parts);
    }
}
