namespace Jalsavo.DataVault.Entities.Business.RecycleBin
{
    /// <summary>
    /// The recycle bin's total on-disk footprint, with the number of measurements and
    /// tables it holds. <see cref="IsEmpty"/> tells whether it holds anything at all.
    /// </summary>
    public sealed record RecycleBinSize(long Bytes, int MeasurementCount, int TableCount)
    {
        /// <summary>Whether the recycle bin holds no measurements and no tables.</summary>
        public bool IsEmpty
            => MeasurementCount == 0 && TableCount == 0;
    }
}
