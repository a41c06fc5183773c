namespace Zalralix.Porters;

/// <summary>One step of a <see cref="PorterJob"/> with what was recorded at it; groups hold their steps in <see cref="Children"/>.</summary>
public sealed record PorterJobStep
{
    public String Id { get; init; } = "";
    public String Name { get; init; } = "";
    /// <summary>Group, Position, Series, Instruction or ImageAnalysis.</summary>
    public String Kind { get; init; } = "";
    /// <summary>The name of the enclosing group, or <c>null</c> for a top-level step.</summary>
    public String? Group { get; init; }
    public String? Verdict { get; init; }
    public Boolean Complete { get; init; }
    public Boolean Skipped { get; init; }
    public String? Answer { get; init; }
    public String? Notes { get; init; }
    /// <summary>The step's point on the part image, when it has one.</summary>
    public Double? X { get; init; }
    public Double? Y { get; init; }
    public IReadOnlyList<PorterJobReading> Readings { get; init; } = [];
    public IReadOnlyList<PorterJobRule> Rules { get; init; } = [];
    public IReadOnlyList<PorterJobPhoto> Photos { get; init; } = [];
    public PorterJobPhoto? PartImage { get; init; }
    public IReadOnlyList<PorterJobStep> Children { get; init; } = [];
}
