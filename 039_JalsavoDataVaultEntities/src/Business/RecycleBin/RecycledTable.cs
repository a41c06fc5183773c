using System;

namespace Jalsavo.DataVault.Entities.Business.RecycleBin
{
    /// <summary>
    /// One soft-deleted measurement table, as the recycle bin deals in it, with the bundle
    /// it belongs to. A record rather than a class: these travel as immutable data
    /// snapshots, and value equality is free.
    /// </summary>
    public sealed record RecycledTable
    {
        /// <summary>Id of the bundle the soft-deleted table belongs to.</summary>
        public required string BundleId { get; init; }

        /// <summary>Name of the soft-deleted table.</summary>
        public required string Name { get; init; }

        /// <summary>When the table was soft-deleted, in UTC — the panel localizes at display.</summary>
        public DateTimeOffset DeletedAt { get; init; }

        /// <summary>Who deleted the table; may be unset.</summary>
        public string DeletedBy { get; init; }

        /// <summary>How many recyclable measurements reference the table.</summary>
        public int MeasurementCount { get; init; }

        /// <summary>The table's size in bytes, including what purging it would free.</summary>
        public long Bytes { get; init; }
    }
}
