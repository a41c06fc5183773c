namespace Jalsavo.DataVault.Entities.Business.Training
{
    /// <summary>
    /// Approximate bounds of an input, in its own units, keyed by <see cref="MetricId"/>.
    /// </summary>
    /// <remarks>
    /// Every member is defaulted, so deserialization stays lenient: <see cref="Min"/> and
    /// <see cref="Max"/> default to 0, <see cref="MetricId"/> and <see cref="Label"/> to an
    /// empty string.
    /// </remarks>
    public class NumericInputRange
    {
        /// <summary>
        /// The id of the metric whose range this bounds.
        /// </summary>
        public string MetricId { get; set; } = "";

        /// <summary>Display-only label for the authoring form; may be empty.</summary>
        public string Label { get; set; } = "";

        /// <summary>
        /// The smaller end of the range, in the input's own units.
        /// </summary>
        public double Min { get; set; }

        /// <summary>
        /// The other end of the range, in the input's own units.
        /// </summary>
        public double Max { get; set; }
    }
}
