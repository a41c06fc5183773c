/*
 * Builds a MeasurementDetails from a measurement's meta and data entries. Each entry is labelled
 * with the bundle metric's en-US name, else the metric's first name, else its id with any Meta_
 * prefix removed. Field turns each stored value into text and an optional finite number, and drops
 * values of types it cannot render. From keeps only the first field for each id and takes the
 * name, comment and batch from those fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zalralix.ImageLab;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Services.ImageLab;

/// <summary>
/// Gathers a measurement's own description - its name, comment and batch, and every meta and data field.
///
/// Meta entries are stored with a <c>Meta_</c> prefix and data fields without one. Field names come from the
/// bundle's metrics.
/// </summary>
public static class ImageLabMeasurementDetails
{
    private const string MetaPrefix = "Meta_";

    public static MeasurementDetails From(CompactMeasurement measurement, MeasurementBundle? bundle)
    {
        // When several metrics share an id, the first one supplies the name. A metric with no
        // names maps to null, and Field then falls back to the id.
        var names = (bundle?.Metrics ?? [])
            .GroupBy(metric => metric.MetricId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().Names?.GetValueOrDefault("en-US") ?? group.First().Names?.Values.FirstOrDefault(), StringComparer.Ordinal);

        // Meta entries are placed before data entries, so on a duplicate id DistinctBy keeps the
        // meta one. Entries with an empty MetricId are skipped.
        var fields = measurement.Meta.Concat(measurement.Data)
            .Where(entry => !string.IsNullOrEmpty(entry.MetricId))
            .Select(entry => Field(entry, names))
            .OfType<MeasurementField>()
            .DistinctBy(field => field.Id, StringComparer.Ordinal)
            .ToList();

        string? FieldValue(string id) => fields.FirstOrDefault(field => field.Id == id)?.Value;

        // The measurement's own Name is used before Meta_Name, and Meta_Comments before
        // Meta_Comment.
        return new MeasurementDetails(
            measurement.Identifier,
            measurement.Name ?? FieldValue($"{MetaPrefix}Name"),
            FieldValue($"{MetaPrefix}Comments") ?? FieldValue($"{MetaPrefix}Comment"),
            FieldValue($"{MetaPrefix}Batch"),
            fields);
    }

    private static MeasurementField? Field(CompactData entry, IReadOnlyDictionary<string, string?> names)
    {
        // Strings are parsed with the invariant culture. "1.5e3" gets the number 1500, while "1,5"
        // keeps its text and gets no number.
        var (text, number) = entry.Value switch
        {
            null => (null, (double?)null),
            string value => (value, double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : (double?)null),
            bool value => (value ? "true" : "false", null),
            DateTime value => (value.ToString("O", CultureInfo.InvariantCulture), null),
            DateTimeOffset value => (value.ToString("O", CultureInfo.InvariantCulture), null),
            IConvertible value when IsNumber(value) => (Convert.ToString(value, CultureInfo.InvariantCulture), Convert.ToDouble(value, CultureInfo.InvariantCulture)),
            _ => (null, (double?)null),
        };

        // A non-null value that matched no arm, such as a char or another object, drops the entire
        // field. A null value still yields a field with null text.
        if (text is null && entry.Value is not null)
            return null;

        var name = names.GetValueOrDefault(entry.MetricId)
            ?? (entry.MetricId.StartsWith(MetaPrefix, StringComparison.Ordinal) ? entry.MetricId[MetaPrefix.Length..] : entry.MetricId);

        // Parsing "NaN" or "Infinity" keeps that text but leaves the number null.
        return new MeasurementField(entry.MetricId, name, text, number is { } finite && double.IsFinite(finite) ? finite : (double?)null);
    }

    /// <summary>
    /// Boolean is handled before this check, while Char and String are not counted as numbers.
    /// </summary>
    private static bool IsNumber(IConvertible value) => value.GetTypeCode()
        is TypeCode.SByte or TypeCode.Byte
        or TypeCode.Int16 or TypeCode.UInt16
        or TypeCode.Int32 or TypeCode.UInt32
        or TypeCode.Int64 or TypeCode.UInt64
        or TypeCode.Single or TypeCode.Double or TypeCode.Decimal;
}
