/*
 * Supplies the current ProvenancePerson through one read-only property.
 */
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Services.Provenance;

public interface IProvenanceSource
{
    ProvenancePerson Current { get; }
}
