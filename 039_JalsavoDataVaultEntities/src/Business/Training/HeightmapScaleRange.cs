namespace Jalsavo.DataVault.Entities.Business.Training
{
    /// <summary>
    /// A heightmap scale range as supplied by a measurement source, identified by
    /// <see cref="SourceId"/>.
    /// </summary>
    /// <remarks>
    /// Intentionally carries no point-size limit. A missing limit defaults to 0, not a
    /// sentinel; a range is only considered set when <see cref="IsValid"/> holds.
    /// </remarks>
    public class HeightmapScaleRange
    {
        /// <summary>
        /// The id of the source that supplies this value. Defaults to an empty string.
        /// </summary>
        public string SourceId { get; set; } = "";

        /// <summary>
        /// The smaller end of the range, in the same unit as the observations it describes.
        /// Defaults to 0; a range with <c>Max &lt;= Min</c> reads as unset.
        /// </summary>
        public double Min { get; set; }

        /// <summary>
        /// The other end of the range, in the same unit as the observations it describes.
        /// </summary>
        public double Max { get; set; }

        /// <summary>
        /// How much of a field's <i>point count</i> may fall outside the range, as a
        /// fraction from 0 to 1, with 0 meaning "all points must be within the range".
        /// </summary>
        public double MaxOutsideShare { get; set; }

        /// <summary>
        /// True when this carries a real, usable scale range: both ends finite and
        /// <see cref="Min"/> below <see cref="Max"/>. An all-zero range is not valid.
        /// </summary>
        public bool IsValid => double.IsFinite(Min) && double.IsFinite(Max) && Max > Min;

        /// <summary>
        /// Initializes an empty instance: <c>SourceId = ""</c>, both ends <c>0</c>, and a
        /// 0 out-of-range allowance — no usable range.
        /// </summary>
        public HeightmapScaleRange() { }
    }
}
