using Zalralix.Analysis;
using System.Text.Json.Nodes;

namespace Zalralix.Services.Gloss;

public sealed record ProfileRoughnessResult(ProfileParameterSet Mean, ProfileParameterSet Deviation, int Lines);

// The Roughness extension's profile averaging (the ISO 4288 physics lives in ProfileParameterMath): the line
// configuration, the evenly spread profile lines, and the per-parameter mean/standard deviation across those lines.
// Seven parameters are averaged (Ra Rq Rz Rmax Rt RSm RPc).
public static class ProfileRoughnessMath
{
    public const string ExtensionId = "jalsavo.roughness.profile";
    public const int DefaultLines = 11;

    // Settings shape — (lines, allLines).
    public static (int Lines, bool All) LinesOf(string? configurationJson)
    {
        try
        {
            // Invalid JSON, a non-bool allLines, or a non-object root all fall back to the
            // defaults through the catch.
            var configuration = string.IsNullOrWhiteSpace(configurationJson) ? null : JsonNode.Parse(configurationJson);
            var all = configuration?["allLines"]?.GetValue<bool>() ?? false;
            // The line count is rounded and clamped to 1 through 201. A missing or non-numeric
            // lines value uses DefaultLines.
            return (Math.Clamp((int)Math.Round(ExtensionSetting.AsNumber(configuration?["lines"]) ?? DefaultLines), 1, 201), all);
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or InvalidOperationException or FormatException)
        {
            return (DefaultLines, false);
        }
    }

    // The profile lines to average: all of them, or `lines` indices spread evenly across the plot.
    public static IReadOnlyList<int> Positions(int size, int lines, bool all)
    {
        if (size <= 0)
        {
            return Array.Empty<int>();
        }
        // When more lines are asked for than exist, every line is used.
        if (all || lines >= size)
        {
            return Enumerable.Range(0, size).ToList();
        }
        var count = Math.Max(1, lines);
        // Places count lines at the centres of count+1 equal gaps, shifted by half a pixel. For
        // example, size 100 and 3 lines give 25, 50 and 75 before the shift, which becomes 24, 49
        // and 74. Distinct removes duplicates where small sizes round together.
        return Enumerable.Range(1, count).Select(i => (int)Math.Round((double)i * size / (count + 1.0) - .5))
            .Select(index => Math.Clamp(index, 0, size - 1)).Distinct().ToList();
    }

    // One profile line of the heightmap: for X the column at `index` (running down the rows), otherwise the row at `index`.
    public static IReadOnlyList<GraphCoord> Line(GlossPlot3DData plot, ProfileDirection direction, int index)
    {
        var line = new List<GraphCoord>();
        if (direction == ProfileDirection.X)
        {
            for (var row = 0; row < plot.Rows; row++)
            {
                // Direction X walks down one column, so its position axis uses PixelSizeY. The
                // index must be below Columns, and the Y branch needs it below Rows.
                line.Add(new(row * plot.PixelSizeY, plot.HeightData[row * plot.Columns + index]));
            }
        }
        else
        {
            for (var column = 0; column < plot.Columns; column++)
            {
                line.Add(new(column * plot.PixelSizeX, plot.HeightData[index * plot.Columns + column]));
            }
        }
        return line;
    }

    // Filters each line to the requested band and averages the parameter sets; null when the plot is
    // unusable or no line yields parameters.
    public static ProfileRoughnessResult? Compute(GlossPlot3DData? plot, ProfileDirection direction, TopographyBand band,
        double cutoffMm, int lines, bool all)
    {
        // At least a 2x2 grid is needed, with enough data for every index in Line.
        if (plot is not { Columns: >= 2, Rows: >= 2 } || plot.HeightData.Length < plot.Columns * plot.Rows)
        {
            return null;
        }
        var size = direction == ProfileDirection.X ? plot.Columns : plot.Rows;
        var prefix = ProfileParameterMath.PrefixOf(band);
        var sets = Positions(size, lines, all)
            .Select(index => ProfileParameterMath.FromFilteredProfileLine(ProfileParameterMath.FilterProfileLine(Line(plot, direction, index), band, cutoffMm), prefix))
            .OfType<ProfileParameterSet>().ToList();
        if (sets.Count == 0)
        {
            return null;
        }
        // Non-finite parameter values are dropped for each parameter separately, so each mean may
        // rest on a different number of lines. The deviation is the sample deviation, with n-1,
        // and is 0 for a single value.
        static (double Mean, double StdDev) Stats(IEnumerable<ProfileParameterSet> sets, Func<ProfileParameterSet, double> value)
        {
            var values = sets.Select(value).Where(double.IsFinite).ToList();
            if (values.Count == 0)
            {
                return (double.NaN, double.NaN);
            }
            var mean = values.Average();
            var stdDev = values.Count > 1 ? Math.Sqrt(values.Sum(v => (v - mean) * (v - mean)) / (values.Count - 1)) : 0;
            return (mean, stdDev);
        }
        var ra = Stats(sets, set => set.Ra);
        var rq = Stats(sets, set => set.Rq);
        var rz = Stats(sets, set => set.Rz);
        var rmax = Stats(sets, set => set.Rmax);
        var rt = Stats(sets, set => set.Rt);
        var rsm = Stats(sets, set => set.RSm);
        var rpc = Stats(sets, set => set.RPc);
        return new ProfileRoughnessResult(
            new ProfileParameterSet(prefix, ra.Mean, rq.Mean, rz.Mean, rmax.Mean, rt.Mean, rsm.Mean, rpc.Mean),
            new ProfileParameterSet(prefix, ra.StdDev, rq.StdDev, rz.StdDev, rmax.StdDev, rt.StdDev, rsm.StdDev, rpc.StdDev),
            sets.Count);
    }
}
