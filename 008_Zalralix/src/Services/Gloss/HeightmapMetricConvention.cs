using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Schema;

namespace Zalralix.Services.Gloss
{
    /// <param name="MetricId">The metric's own id ("Pd3D0002").</param>
    /// <param name="TabLabel">The metric's display name.</param>
    /// <param name="ValueAxisLabel">Long display name plus unit, e.g. "Gloss 20° [GU]".</param>
    public record HeightmapMetricDescriptor(
        string MetricId, string TabLabel, string ValueAxisLabel,
        bool UseHdr, HeightmapPalette DefaultPalette, string? Unit = null);

    /// <summary>Interprets a measurement's heightmap metrics: reads each metric's VisualRepresentation
    /// string into a typed HeightmapMetricDescriptor.</summary>
    public static class HeightmapMetricConvention
    {
        /// <summary>The VisualRepresentation prefix identifying a heightmap metric; matching is
        /// case-insensitive.</summary>
        public const string Marker = "heightmap";

        /// <summary>The display-format marker for the HDR mode, carried as Metric.Format.</summary>
        public const string HdrFormat = "hdr";

        /// <summary>
        /// Returns true only for a VisualRepresentation beginning with the marker; the palette
        /// defaults to Rainbow when none is given or recognised.
        /// </summary>
        public static bool TryParse(Metric metric, out HeightmapPalette palette)
        {
            palette = HeightmapPalette.Rainbow;
            string? rep = metric.VisualRepresentation;
            if (rep is null || !rep.StartsWith(Marker, StringComparison.OrdinalIgnoreCase))
                return false;

            // optional palette name after the marker, tolerated but never required
            int sep = rep.IndexOf(':');
            // Everything after the first colon is read as the palette name, so "heightmap:glacial"
            // selects Glacial.
            if (sep >= 0)
                palette = ParsePalette(rep.Substring(sep + 1).Trim());
            return true;
        }

        private static HeightmapPalette ParsePalette(string name) => name.ToLowerInvariant() switch
        {
            "grey" or "gray" or "greyscale" or "grayscale" => HeightmapPalette.GreyScale,
            "rainbow" => HeightmapPalette.Rainbow,
            "glacial" => HeightmapPalette.Glacial,
            "embers" => HeightmapPalette.Embers,
            // an unrecognised name falls back to Rainbow
            _ => HeightmapPalette.Rainbow
        };

        /// <summary>Every heightmap metric of a bundle, in bundle order, followed by the default Pd3D0002 and
        /// Pd3D0001 metrics where the bundle does not already hold them.</summary>
        public static List<HeightmapMetricDescriptor> DescribeBundle(MeasurementBundle? bundle)
        {
            List<HeightmapMetricDescriptor> descriptors = new List<HeightmapMetricDescriptor>();

            var culture = CultureInfo.CurrentUICulture;

            // A null bundle or null Metrics list still yields the two default descriptors.
            foreach (Metric? metric in bundle?.Metrics ?? new List<Metric>())
            {
                // A metric without an id is skipped, since the id identifies the tab and is used
                // to disambiguate labels.
                if (metric.MetricId is null || !TryParse(metric, out HeightmapPalette palette))
                    continue;

                // display names are culture-keyed dictionaries; without one the metric id is used. A name that
                // would collide with an earlier tab label is disambiguated with the metric id.
                string label = LocalizedName(metric.Names, culture) ?? metric.MetricId;
                // Only earlier labels are compared, so the first metric keeps the plain name and a
                // later duplicate gets " (id)" appended.
                if (descriptors.Any(descriptor => descriptor.TabLabel == label))
                    label += " (" + metric.MetricId + ")";

                string axisLabel = LocalizedName(metric.LongNames, culture) ?? label;
                string valueAxisLabel = string.IsNullOrEmpty(metric.Unit) ? axisLabel : axisLabel + " [" + metric.Unit + "]";
                bool hdr = string.Equals(metric.Format, HdrFormat, StringComparison.OrdinalIgnoreCase);

                descriptors.Add(new HeightmapMetricDescriptor(
                    metric.MetricId, label, valueAxisLabel, hdr, palette, metric.Unit));
            }

            // The defaults are added only when no bundle metric already carries these ids, so a
            // bundle can override their labels, palette and HDR mode.
            if (descriptors.All(descriptor => descriptor.MetricId != "Pd3D0002"))
                descriptors.Add(new HeightmapMetricDescriptor("Pd3D0002", "Gloss", "Value", true, HeightmapPalette.Rainbow));
            if (descriptors.All(descriptor => descriptor.MetricId != "Pd3D0001"))
                descriptors.Add(new HeightmapMetricDescriptor("Pd3D0001", "Texture", "Ca [P-µm]", false, HeightmapPalette.Rainbow));

            return descriptors;
        }

        /// <summary>
        /// Lookup order: the exact culture name, then any key with the same two-letter language,
        /// then en-US, then the first value in the dictionary.
        /// </summary>
        private static string? LocalizedName(Dictionary<string, string>? names, CultureInfo culture)
        {
            if (names is null || names.Count == 0)
                return null;
            if (names.TryGetValue(culture.Name, out string? exact))
                return exact;
            string prefix = culture.TwoLetterISOLanguageName;
            var languageMatch = names.FirstOrDefault(pair =>
                pair.Key.Split('-')[0].Equals(prefix, StringComparison.OrdinalIgnoreCase));
            // FirstOrDefault on a dictionary returns a default pair whose Value is null when
            // nothing matches, so the chain falls through to the next lookup.
            return languageMatch.Value
                   ?? names.GetValueOrDefault("en-US")
                   ?? names.Values.First();
        }
    }
}
