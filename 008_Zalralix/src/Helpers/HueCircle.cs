namespace Zalralix.Helpers;

using System;
using System.Collections.Generic;
using System.Linq;
using Zalralix.Services;

/// <summary>A hue series laid out one value per whole degree around the circle.</summary>
public static class HueCircle
{
    /// <summary>
    /// Index equals degree, 0 to 359.
    /// </summary>
    public static readonly IReadOnlyList<int> Degrees = [.. Enumerable.Range(0, 360)];

    /// <summary>A table sampled finer than one degree apart maps several points onto one degree; the last of them is the one kept. A degree no point falls on reads 0.</summary>
    public static List<double> Values(IEnumerable<GraphCoord> series)
    {
        var byDegree = series
            .Where(point => double.IsFinite(point.X) && double.IsFinite(point.Y))
            .GroupBy(point => ((int)Math.Round(point.X) % 360 + 360) % 360)
            .ToDictionary(group => group.Key, group => group.Last().Y);

        // GetValueOrDefault supplies the 0 for empty degrees.
        return Degrees.Select(degree => byDegree.GetValueOrDefault(degree)).ToList();
    }
}
