/*
 * Loads, saves and deletes reference sets; saving returns a ReferenceSet.
 */
using Jalsavo.DataVault.Entities.Business.ImageLab;

namespace Zalralix.Services;

public interface IReferenceSetService
{
    Task<List<ReferenceSet>> GetReferenceSets();
    Task<ReferenceSet> SaveReferenceSet(ReferenceSet set);
    Task DeleteReferenceSet(string id);
}
