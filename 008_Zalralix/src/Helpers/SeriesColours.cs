namespace Zalralix.Helpers;

using System;
using System.Collections.Generic;

/// <summary>The graph trace colours, shared by every component that draws a series.</summary>
public static class SeriesColours
{
    public static readonly string[] Palette = ["#6699cc", "#cc66cc", "#66cc99", "#cc9966", "#99cc66", "#ff00ff", "#A16C47", "#7ec8e3", "#e3a17e", "#8f7ee3"];

    /// <summary>A colour for each series: the shown one takes the first, the selected ones follow in the order given, and an id that is neither gets null.</summary>
    public static Func<string, string> ForSelection(string shownId, IEnumerable<string> selectedIds)
    {
        var places = new Dictionary<string, int>(StringComparer.Ordinal);

        if (shownId is not null)
        {
            // The shown series always keeps place 0, even if it appears again among the selected.
            places[shownId] = 0;
        }

        foreach (string id in selectedIds)
        {
            // TryAdd keeps the first place of a repeated id; places.Count is the next free index.
            _ = places.TryAdd(id, places.Count);
        }

        return id => id is not null && places.TryGetValue(id, out int place)
            ? Palette[place % Palette.Length]
            : null;
    }
}
