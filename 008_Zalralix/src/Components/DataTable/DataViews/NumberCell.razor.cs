/*
 * Formats a decimal-metric cell value as invariant fixed-point text, optionally relative to a
 * reference value and scaled for percentages; the static Format is reused on every parameter
 * update.
 */
using Microsoft.AspNetCore.Components;
using Zalralix.Helpers;
using Schema;
using System.Globalization;

namespace Zalralix.Components.DataTable.DataViews
{
    partial class NumberCell
    {


        [Parameter]
        public required object Data { get; set; }

        [Parameter]
        public bool RelativeValues { get; set; } = false;

        [Parameter]
        public double? ReferenceValue { get; set; }

        [Parameter]
        public Metric? Metric { get; set; }



        private string? Value { get; set; }

        protected override void OnParametersSet()
        {
            Value = Format(Data, Metric, ReferenceValue, RelativeValues);
        }


        public static string Format(object? data, Metric? metric, double? referenceValue = null, bool relativeValues = false)
        {
            // A missing metric, a non-decimal metric and null data all render as empty text.
            if (metric?.DataType != DataTypes.Decimal || data == null)
            {
                return "";
            }

            var number = NumericConversion.ToNullableDouble(data);
            if (!number.HasValue)
            {
                return data.ToString() ?? "";
            }

            // Infinity becomes 0; NaN passes through unchanged.
            var resultValue = double.IsInfinity(number.Value) ? 0 : number.Value;
            if (referenceValue.HasValue && relativeValues)
            {
                // Both the flag and a reference are needed; e.g. 7.5 with reference 5 gives 2.5,
                // or 250.0 as a percent.
                resultValue -= referenceValue.Value;
            }

            if (metric.Format == "percent")
            {
                resultValue *= 100;
            }

            // Decimal places default to 1; the invariant culture keeps '.' as the separator.
            return resultValue.ToString($"F{metric.DecimalPlaces ?? 1}", CultureInfo.InvariantCulture);
        }


    }
}
