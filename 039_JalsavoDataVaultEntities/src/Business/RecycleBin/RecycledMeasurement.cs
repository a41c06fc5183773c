using System;

namespace Jalsavo.DataVault.Entities.Business.RecycleBin
{
    /// <summary>
    /// One soft-deleted measurement, as the recycle bin deals in it: its original
    /// <see cref="Index"/>, when and by whom it was deleted, how big it is — flattened into
    /// an immutable data snapshot with value equality.
    /// </summary>
    public sealed record RecycledMeasurement
    {
        /// <summary>Id of the soft-deleted measurement.</summary>
        public required string MeasurementId { get; init; }

        /// <summary>Id of the bundle it belongs to.</summary>
        public required string BundleId { get; init; }

        /// <summary>The bundle's name, resolved for display.</summary>
        public required string BundleName { get; init; }

        /// <summary>Display name of the measurement.</summary>
        public string Name { get; init; }

        /// <summary>The measurement's sibling position in its bundle; null when none was
        /// recorded.</summary>
        public int? Index { get; init; }

        /// <summary>When the measurement was soft-deleted, in UTC.</summary>
        public DateTimeOffset DeletedAt { get; init; }

        /// <summary>Who deleted the measurement; may be unset.</summary>
        public string DeletedBy { get; init; }

        /// <summary>Size of the measurement's data, in bytes.</summary>
        public long Bytes { get; init; }

        /// <summary>Whether the recycled measurement has tabular data.</summary>
        public bool WithTable { get; init; }
    }
}
