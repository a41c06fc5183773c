using Jalsavo.SolneLia.Business;
using static Jalsavo.SolneLia.Business.ProfileMotifCalculations;

namespace Zalralix.Services.Gloss
{
    /// <summary>The counts behind the basic-structure strip: forms of tops, flanks, valleys and their edges.</summary>
    public sealed record ProfileStructureSummary(
        int TopCount, int TopFlat, int TopRound, int TopSharp,
        int FlankCount, int FlankStraight, int FlankConvex, int FlankConcave, double? MeanFlankAngleDegrees,
        int TopEdgeCount, int TopEdgeSharp, double? MeanTopEdgeRadius,
        int ValleyEdgeCount, int ValleyEdgeSharp, double? MeanValleyEdgeRadius,
        int ValleyCount, int ValleyV, int ValleyU, int ValleyFlat);

    /// <summary>
    /// The basic structure (ISO 25178-2 2.2.1 / 2.2.2) of a profile line: the motif analysis of its heights,
    /// placed back on the line's X positions.
    /// </summary>
    public static class ProfileStructureMath
    {
        /// <summary>Null when the line is missing or too short to analyse.</summary>
        public static ProfileStructure? FromProfileLine(IReadOnlyList<GraphCoord>? profileLine)
        {
            if (profileLine == null || profileLine.Count < 2)
                return null;

            var heights = profileLine.Select(point => point.Y).ToArray();
            var spacing = (profileLine[^1].X - profileLine[0].X) / (profileLine.Count - 1);
            if (Analyze(heights, Math.Abs(spacing)) is not { } analysis)
                return null;

            GraphCoord At(int index) => profileLine[Math.Clamp(index, 0, profileLine.Count - 1)];
            return new ProfileStructure(
                analysis.Zones.Select(zone => new ProfileStructureZoneSpan(At(zone.StartIndex).X, At(zone.EndIndex).X, zone)).ToList(),
                analysis.Edges.Select(edge => new ProfileStructureEdgeMarker(At(edge.Index).X, At(edge.Index).Y, edge)).ToList());
        }

        public static ProfileStructureSummary Summarize(ProfileStructure structure)
        {
            var zones = structure.Zones.Select(span => span.Zone).ToList();
            var tops = zones.Where(zone => zone.Kind == ProfileZoneKind.Top).ToList();
            var flanks = zones.Where(zone => zone.Kind == ProfileZoneKind.Flank).ToList();
            var valleys = zones.Where(zone => zone.Kind == ProfileZoneKind.Valley).ToList();
            var topEdges = structure.Edges.Where(marker => marker.Edge.Kind == ProfileEdgeKind.TopEdge).Select(marker => marker.Edge).ToList();
            var valleyEdges = structure.Edges.Where(marker => marker.Edge.Kind == ProfileEdgeKind.ValleyEdge).Select(marker => marker.Edge).ToList();
            var angles = flanks.Where(zone => zone.FlankAngleDegrees.HasValue).Select(zone => zone.FlankAngleDegrees!.Value).ToList();

            return new ProfileStructureSummary(
                tops.Count, tops.Count(zone => zone.Top == TopForm.Flat), tops.Count(zone => zone.Top == TopForm.Round), tops.Count(zone => zone.Top == TopForm.Sharp),
                flanks.Count, flanks.Count(zone => zone.Flank == FlankForm.Straight), flanks.Count(zone => zone.Flank == FlankForm.Convex),
                flanks.Count(zone => zone.Flank == FlankForm.Concave), angles.Count > 0 ? angles.Average() : null,
                topEdges.Count, topEdges.Count(edge => edge.Form == EdgeForm.Sharp), topEdges.Count > 0 ? topEdges.Average(edge => edge.Radius) : null,
                valleyEdges.Count, valleyEdges.Count(edge => edge.Form == EdgeForm.Sharp), valleyEdges.Count > 0 ? valleyEdges.Average(edge => edge.Radius) : null,
                valleys.Count, valleys.Count(zone => zone.Valley == ValleyForm.VShape), valleys.Count(zone => zone.Valley == ValleyForm.UShape),
                valleys.Count(zone => zone.Valley == ValleyForm.Flat));
        }
    }
}
