/*
 * Turns a sequence of three numeric values into a CSS rgb() color string; any other input leaves
 * the color null.
 */
using Microsoft.AspNetCore.Components;
using Zalralix.Helpers;
using Schema;
using System.Collections;

namespace Zalralix.Components.DataTable.DataViews
{
    partial class ColorCell
    {

        [Parameter]
        public required object Data { get; set; }

        [Parameter]
        public Metric? Metric { get; set; }

        private string? Color { get; set; }

        protected override void OnParametersSet()
        {
            // Cleared first so a color from earlier parameters does not linger when the new data
            // forms none.
            Color = null;

            // Strings enumerate as characters, so they are rejected here.
            if (Data is not IEnumerable source || source is string)
                return;

            var values = source
                .Cast<object?>()
                .Select(NumericConversion.ToNullableDouble)
                .Where(value => value.HasValue)
                .Select(value => value!.Value)
                .ToList();

            if (values.Count != 3)
                return;

            var r = ToByte(values[0]);
            var g = ToByte(values[1]);
            var b = ToByte(values[2]);

            Color = $"rgb({r}, {g}, {b})";
        }

        private static byte ToByte(double value)
        {
            // Rounds, then clamps to the byte range: 300.6 becomes 255 and -4 becomes 0.
            return (byte)Math.Clamp(Math.Round(value), 0, 255);
        }

    }
}
