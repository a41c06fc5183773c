namespace Zalralix.Services;

/// <summary>
/// How a retrieved measurement relates to what Zalralix already had for the same
/// instrument at that instrument-issued identifier.
/// </summary>
public enum HarvestedStoreKind
{
    /// <summary>
    /// Nothing for this instrument at this identifier before - stored as a new
    /// measurement.
    /// </summary>
    Added,
    /// <summary>
    /// Already present and the same as what came off the instrument. Nothing to
    /// do.
    /// </summary>
    Unchanged,
    /// <summary>
    /// Already present, but with different readings.
    /// </summary>
    Changed,
    /// <summary>
    /// Already present, and this fetch carried fuller detail than what was there.
    /// </summary>
    Upgraded,
    /// <summary>
    /// The instrument-issued identifier has no place in the table it would be
    /// keyed into.
    /// </summary>
    NotInTable
}
