namespace Jalsavo.DataVault.Entities.Business.Jobs;

/// <summary>
/// The outcome of a single measurement node within a job.
/// Created and updated by the device (Pro and array edition) as measurements come in.
/// This data is what gets uploaded to the server and viewed in the web viewer.
/// Each node can contain multiple measurements (from Loop and Repeat nodes).
/// </summary>
public record JobNodeResult
{
    /// <summary>
    /// The ProcedureNode.NodeId this result corresponds to.
    /// Example: "5.1.1".
    /// </summary>
    public required string NodeId { get; set; }

    /// <summary>
    /// IDs of the measurements uploaded for this node.
    /// Multiple IDs if the node was inside a Loop or Repeat.
    /// Use these to retrieve measurement data from the Measurements API.
    /// Example: ["550e8400-e29b-41d4-a716-446655440001"].
    /// </summary>
    public List<string> MeasurementIds { get; set; } = [];

    /// <summary>
    /// Overall verdict for this node, derived from its rule results.
    /// Calculated by the device in real time. Null if no rules were evaluated.
    /// </summary>
    public JobVerdict? Verdict { get; set; }

    /// <summary>
    /// File IDs of photos taken at this node. These files are uploaded via
    /// the Files API endpoints.
    /// </summary>
    public List<string> PhotoFileIds { get; set; } = [];

    /// <summary>
    /// Notes entered by the operator for this node.
    /// </summary>
    public string? Notes { get; set; }

    /// <summary>
    /// Value selected by the operator for a lookup node. The chosen ValueList
    /// item's value is stored here automatically when the operator makes a selection.
    /// </summary>
    public string? Value { get; set; }

    /// <summary>
    /// Whether the operator skipped this node. Set to true when the procedure
    /// allows skipping and the operator chose to move on without measuring.
    /// </summary>
    public bool Skipped { get; set; } = false;

    /// <summary>
    /// When this node was completed by the operator on the tool.
    /// </summary>
    public DateTime? CompletedAt { get; set; }
}
