using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Services.Provenance;
/// <summary>
/// The source for hosts without an identity provider: every authored record is written anonymously,
/// which says plainly that authorship was not recorded rather than misattributing the act.
/// </summary>
public sealed class NoOpProvenanceSource : IProvenanceSource
{
    /// <summary>
    /// Always null, so every record this source feeds is anonymous.
    /// </summary>
    public ProvenancePerson? Current => null;
}
