using System.Collections;
using System.Globalization;
using Jalsavo.DataVault.Entities.Business.Measurements;

namespace PdfExport.Helpers
{
    public static class MeasurementComponentExtensions
    {
        /// <summary>The component and all its descendants of the given type, depth first.</summary>
        public static IEnumerable<MeasurementComponent> GetAllWithType(this MeasurementComponent component, MeasurementTypes type)
        {
            if (component.Type == type)
            {
                yield return component;
            }

            foreach (var child in component.Components ?? [])
            {
                foreach (var match in child.GetAllWithType(type))
                {
                    yield return match;
                }
            }
        }

        /// <summary>
        /// A value as table text: Index picks one entry of a list value, numbers get up to three
        /// decimals, and the unit follows after a space.
        /// </summary>
        public static string ToFormattedString(this object? value, string? unit, int? index)
        {
            if (index is { } position && value is IList list)
            {
                value = position >= 0 && position < list.Count ? list[position] : null;
            }

            var text = value switch
            {
                null => " - ",
                double number => number.ToString("0.###", CultureInfo.InvariantCulture),
                float number => number.ToString("0.###", CultureInfo.InvariantCulture),
                IList items => string.Join("; ", items.Cast<object?>().Select(item => item.ToFormattedString(null, null))),
                IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString() ?? ""
            };
            return string.IsNullOrEmpty(unit) || value is null ? text : $"{text} {unit}";
        }
    }
}
