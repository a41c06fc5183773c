/*
 * Stores job templates and jobs in LiteDB, with one collection of each per vault, so a vault's
 * records are read and written only through collections named after its vault id. Each public
 * method first resolves that collection. It then converts between domain entities and LiteDB DTOs
 * with the ToLiteDto and ToEntity extensions. When a record is added, the id returned by the
 * insert is written back into the DTO before converting. Updates reject entities with an empty
 * identifier, and string ids are turned into LiteDB ObjectId values for lookups and deletes.
 */
using Database.Lite.Entities;
using Database.Lite.Converters;
using LiteDB.Async;
using LiteDB;
using Jalsavo.DataVault.Entities.Business.Jobs;
using Jalsavo.Vault.Database;
using Jalsavo.Vault.Database.Exceptions;

namespace Database.Lite.Services;

public class JobLiteDbService : IJobDbService
{
    private readonly LiteDatabaseAsync _database;

    public JobLiteDbService(LiteDatabaseAsync database)
    {
        _database = database;
    }

    /// <summary>
    /// Collection names embed the vault id, so vault "a1" uses "job_templates_a1" for templates and
    /// "jobs_a1" for jobs.
    /// </summary>
    private ILiteCollectionAsync<JobTemplateLiteDto> GetTemplateCollection(string vaultId) => _database.GetCollection<JobTemplateLiteDto>($"job_templates_{vaultId}");

    private ILiteCollectionAsync<JobLiteDto> GetJobCollection(string vaultId) => _database.GetCollection<JobLiteDto>($"jobs_{vaultId}");

    public async Task<IEnumerable<JobTemplate>> GetTemplates(string vaultId)
    {
        var col = GetTemplateCollection(vaultId);
        var dtos = await col.Query().ToEnumerableAsync();
        // Select is deferred, so each DTO is converted only when the caller enumerates the result;
        // a null query result becomes an empty sequence.
        return dtos?.Select(dto => dto.ToEntity()) ?? [];
    }

    public async Task<JobTemplate> GetTemplate(string vaultId, string id)
    {
        var col = GetTemplateCollection(vaultId);
        var dto = await col.FindByIdAsync(new LiteDB.ObjectId(id));
        // A missing document yields null instead of an exception.
        return dto?.ToEntity();
    }

    public async Task<JobTemplate> AddTemplate(string vaultId, JobTemplate template)
    {
        var col = GetTemplateCollection(vaultId);
        var dto = template.ToLiteDto();
        var objectId = await col.InsertAsync(dto);
        // InsertAsync returns the document id as a BsonValue; casting it to ObjectId and storing
        // it on the DTO lets the returned entity carry that id.
        dto.ObjectId = (ObjectId)objectId!;
        return dto.ToEntity();
    }

    public async Task UpdateTemplate(string vaultId, JobTemplate template)
    {
        if (string.IsNullOrEmpty(template.Identifier))
        {
            throw new VaultException("Cannot update a job template without an identifier.");
        }

        var col = GetTemplateCollection(vaultId);
        await col.UpdateAsync(template.ToLiteDto());
    }

    public async Task<bool> DeleteTemplate(string vaultId, string id)
    {
        var col = GetTemplateCollection(vaultId);
        var objectId = new LiteDB.ObjectId(id);
        // Returns whether a document with that id was removed.
        return await col.DeleteAsync(objectId);
    }

    public async Task<IEnumerable<Job>> GetJobs(string vaultId)
    {
        var col = GetJobCollection(vaultId);
        var dtos = await col.Query().ToEnumerableAsync();
        return dtos?.Select(dto => dto.ToEntity()) ?? [];
    }

    public async Task<Job> GetJob(string vaultId, string id)
    {
        var col = GetJobCollection(vaultId);
        var dto = await col.FindByIdAsync(new LiteDB.ObjectId(id));
        return dto?.ToEntity();
    }

    public async Task<Job> AddJob(string vaultId, Job job)
    {
        var col = GetJobCollection(vaultId);
        var dto = job.ToLiteDto();
        var objectId = await col.InsertAsync(dto);
        dto.ObjectId = (ObjectId)objectId!;
        return dto.ToEntity();
    }

    public async Task UpdateJob(string vaultId, Job job)
    {
        if (string.IsNullOrEmpty(job.Identifier))
        {
            throw new VaultException("Cannot update a job without an identifier.");
        }
        var col = GetJobCollection(vaultId);
        await col.UpdateAsync(job.ToLiteDto());
    }

    public async Task<bool> DeleteJob(string vaultId, string id)
    {
        var col = GetJobCollection(vaultId);
        // The string is parsed into a LiteDB ObjectId, the same key type AddJob reads back after
        // an insert.
        var objectId = new LiteDB.ObjectId(id);
        return await col.DeleteAsync(objectId);
    }
}
