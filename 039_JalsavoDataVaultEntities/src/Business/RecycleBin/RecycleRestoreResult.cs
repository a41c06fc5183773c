using System.Collections.Generic;
using System.Linq;

namespace Jalsavo.DataVault.Entities.Business.RecycleBin
{
    /// <summary>
    /// Outcome of a recycle-bin restore batch: how many restored, which tables consequently
    /// came back from the recycle bin too, and which measurements failed.
    /// </summary>
    public sealed record RecycleRestoreResult
    {
        /// <summary>How many measurements were restored to their original locations.</summary>
        public int Restored { get; init; }

        /// <summary>How many were restored as copies instead.</summary>
        public int RestoredAsCopies { get; init; }

        /// <summary>Tables that once again have an active measurement.</summary>
        public IReadOnlyList<string> RestoredTableIds { get; init; } = [];

        /// <summary>Measurements that failed to restore.</summary>
        public IReadOnlyList<RecycleRestoreFailure> Failed { get; init; } = [];
    }

    /// <summary>One restore failure: which measurement, and the exception's message.</summary>
    public sealed record RecycleRestoreFailure(string MeasurementId, string Name, string Message);
}
