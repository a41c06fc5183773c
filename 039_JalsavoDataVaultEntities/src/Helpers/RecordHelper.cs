using System;
using System.Linq;
using System.Reflection;

namespace Jalsavo.DataVault.Entities.Helpers
{
    /// <summary>
    /// Converts between DTO and model records.
    /// </summary>
    public static class RecordHelper
    {
        /// <summary>
        /// Converts an object of type IN to type OUT.
        /// As a rule of thumb matches properties on the target based on the source.
        /// </summary>
        public static TOut CopyRecord<TIn, TOut>(TIn input)
            where TIn : class
            where TOut : class
        {
            if (input is null)
            {
                return null;
            }

            // TOut needs a public parameterless constructor. Properties are matched by name on TIn
            // and TOut as declared, not on runtime types. The copy is shallow, and SetValue throws
            // on mismatched types or a missing setter.
            var returnRecord = Activator.CreateInstance<TOut>();
            var inputProperties = typeof(TIn).GetProperties();
            var outputProperties = typeof(TOut).GetProperties();
            foreach (var inputProperty in inputProperties)
            {
                // For each source property, find a matching destination property
                var outputProperty = outputProperties.FirstOrDefault(p => p.Name == inputProperty.Name);
                if (outputProperty != null)
                {
                    // Update the destination property
                    outputProperty.SetValue(returnRecord, inputProperty.GetValue(input));
                }
            }

            return returnRecord;
        }

        /// <summary>
        /// Kind of a reverse merge.
        /// </summary>
        public static TSelf Apply<TSelf, TOther>(this TSelf self, TOther other)
            where TSelf : class
            where TOther : class
        {
            // A null other leaves self untouched.
            if (other is null)
            {
                return self;
            }

            var selfProperties = typeof(TSelf).GetProperties();
            var otherProperties = typeof(TOther).GetProperties();

            // Every same-named property is overwritten with other's value, nulls included, so
            // existing values are not kept.
            foreach (var selfProperty in selfProperties)
            {
                var otherProperty = otherProperties.FirstOrDefault(p => p.Name == selfProperty.Name);
                if (otherProperty != null && selfProperty.CanWrite)
                {
                    var propertyValue = otherProperty.GetValue(other);
                    selfProperty.SetValue(self, propertyValue);
                }
            }

            return self;
        }
    }
}
