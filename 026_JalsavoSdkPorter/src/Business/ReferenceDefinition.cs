/*
 * Describes a named reference tied to a standard measurement identifier. It carries tolerance
 * ranges keyed by string and an optional DeltaE tolerance. Both strings are required, and the copy
 * constructor shares the same tolerance dictionary with the original.
 */
using System.Diagnostics.CodeAnalysis;

namespace Jalsavo.Sdk.Porter.Business
{
    public record ReferenceDefinition
    {
        public ReferenceDefinition()
        {
        }

        [SetsRequiredMembers]
        protected ReferenceDefinition(ReferenceDefinition original)
        {
            StandardMeasurementIdentifier = original.StandardMeasurementIdentifier;
            Name = original.Name;
            Tolerances = original.Tolerances;
            DeltaETolerance = original.DeltaETolerance;
        }

        public required string StandardMeasurementIdentifier { get; init; }
        public required string Name { get; init; }
        /// <summary>
        /// Starts as an empty dictionary, so an unset Tolerances is never null.
        /// </summary>
        public IReadOnlyDictionary<string, ToleranceRange> Tolerances { get; init; } = new Dictionary<string, ToleranceRange>();
        /// <summary>
        /// Null means no DeltaE tolerance was given.
        /// </summary>
        public double? DeltaETolerance { get; init; }
    }
}
