using System.Collections.Generic;
using System.Threading.Tasks;
using Jalsavo.DataVault.Entities.Business.Extensions;

namespace Jalsavo.Vault.Database
{
    /// <summary>
    /// Implementations store one result per item within a vault and extension; GetResults filters
    /// further by source and configuration hash, while DeleteResults clears every source and hash.
    /// </summary>
    public interface IExtensionResultDbService
    {
        /// <summary>Returns results scoped to vault + extension + source + config hash.</summary>
        Task<Dictionary<string, ExtensionResult>> GetResults(string vaultId, string extensionId, string sourceKey, string configurationHash);

        /// <summary>Inserts or updates a single entity's result.</summary>
        Task UpsertResult(string vaultId, ExtensionResult result);

        /// <summary>Deletes all results for a vault + extension pair.</summary>
        Task<int> DeleteResults(string vaultId, string extensionId);
    }
}
