namespace Jalsavo.DataVault.Entities.Business.Storage
{
    /// <summary>
    /// Aggregate row/byte counts of <em>unreferenced</em> content found by an orphan-sweep pass — rows
    /// in the two content store tables no parent row points at, and files in the file store no parent row
    /// points at. Immutable snapshot.
    /// </summary>
    public record OrphanScanResult
    {
        /// <summary>Number of unreferenced rows in the compact-event content store.</summary>
        public int CompactRowCount { get; init; }

        /// <summary>Cumulative bytes of those rows.</summary>
        public long CompactRowBytes { get; init; }

        /// <summary>Number of unreferenced rows in the measurement content store.</summary>
        public int MeasurementCount { get; init; }

        /// <summary>Cumulative bytes of those rows.</summary>
        public long MeasurementBytes { get; init; }

        /// <summary>Number of files in the file store no meta row points at.</summary>
        public int FileCount { get; init; }

        /// <summary>Cumulative bytes of those files.</summary>
        public long FileBytes { get; init; }

        /// <summary>Sum of all the byte totals.</summary>
        public long TotalBytes => CompactRowBytes + MeasurementBytes + FileBytes;

        /// <summary>True when no orphans were found in any of the three kinds.</summary>
        public bool IsEmpty => CompactRowCount == 0 && MeasurementCount == 0 && FileCount == 0;
    }
}
