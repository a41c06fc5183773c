/*
 * Declares vault-scoped persistence for job templates and jobs. Each has list, lookup by id, add,
 * update and delete, and every call names the vault first.
 */
using Jalsavo.DataVault.Entities.Business.Jobs;

namespace Jalsavo.Vault.Database;

public interface IJobDbService
{
    Task<IEnumerable<JobTemplate>> GetTemplates(string vaultId);
    Task<JobTemplate?> GetTemplate(string vaultId, string id);
    Task<JobTemplate> AddTemplate(string vaultId, JobTemplate template);
    Task UpdateTemplate(string vaultId, JobTemplate template);
    Task<bool> DeleteTemplate(string vaultId, string id);

    Task<IEnumerable<Job>> GetJobs(string vaultId);
    /// <summary>
    /// The result is nullable, so callers must handle a missing job.
    /// </summary>
    Task<Job?> GetJob(string vaultId, string id);
    Task<Job> AddJob(string vaultId, Job job);
    Task UpdateJob(string vaultId, Job job);
    Task<bool> DeleteJob(string vaultId, string id);
}
