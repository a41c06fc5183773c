/*
 * Reference set service that stores nothing. Lists come back empty, a saved set is returned
 * unchanged, and deletes do nothing.
 */
using Jalsavo.DataVault.Entities.Business.ImageLab;

namespace Zalralix.Services;

public class NoOpReferenceSetService : IReferenceSetService
{
    public Task<List<ReferenceSet>> GetReferenceSets() => Task.FromResult(new List<ReferenceSet>());
    public Task<ReferenceSet?> SaveReferenceSet(ReferenceSet set) => Task.FromResult<ReferenceSet?>(set);
    public Task DeleteReferenceSet(string id) => Task.CompletedTask;
}
