using Jalsavo.SolneLia.Business;

namespace Zalralix.Services.Gloss
{
    /// <summary>
    /// One zone's span along the profile.
    /// </summary>
    public sealed record ProfileStructureZoneSpan(double StartX, double EndX, ProfileMotifCalculations.ProfileZone Zone);

    /// <summary>
    /// One detected edge's marker position.
    /// </summary>
    public sealed record ProfileStructureEdgeMarker(double X, double Y, ProfileMotifCalculations.ProfileEdge Edge);

    /// <summary>
    /// The chart's render-ready view of the profile structure - zone spans and edge markers.
    /// </summary>
    public sealed record ProfileStructure(IReadOnlyList<ProfileStructureZoneSpan> Zones, IReadOnlyList<ProfileStructureEdgeMarker> Edges);
}
