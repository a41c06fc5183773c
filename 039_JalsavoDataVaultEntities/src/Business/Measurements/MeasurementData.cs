using Newtonsoft.Json.Converters;
using Jalsavo.DataVault.Entities.Base;

namespace Jalsavo.DataVault.Entities.Business.Measurements
{
    /// <summary>
    /// Generic base class for Measurement Data objects
    /// </summary>
    public abstract record MeasurementData : IMeasurementData
    {
        /// <summary>
        /// The name of the underlying (generic param) class type, ideally should be set to nameof(T)
        /// </summary>
        public abstract string ClassType { get; }

        /// <summary>
        /// The version of the underlying data class, should be incremented as requried when changes are made to data type
        /// </summary>
        public abstract int Version { get; }

        /// <summary>
        /// Value (Generic T as System.Object)
        /// </summary>
        public object? Value { get; set; }
    }
}
