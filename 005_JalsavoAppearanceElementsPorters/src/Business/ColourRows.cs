/*
 * Builds the rows that importers hand on: single-value components, a spectral row with its CIELAB
 * rows, meta and component tuples, short hashed identifiers and the metric list. Spectrum records
 * each raster it builds in a set the caller owns, and Metrics later turns that set into spectral
 * metric definitions. The caller must pass the same set to both and fill it before calling
 * Metrics. Apart from that set and the in-place edits made by DistinctSourceIdentifiers, every
 * member is static and keeps no state.
 */
using System.Security.Cryptography;
using System.Text;
using Jalsavo.AppearanceElements.Porters.Cxf.Base.Colorimetry;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.SolneLia.Business.Colour;
using Schema;
using CieLab = Jalsavo.AppearanceElements.Porters.Cxf.Base.Colorimetry.CieLab;

namespace Jalsavo.AppearanceElements.Porters.Cxf.Business;

    public static class ColourRows
    {
        /// <summary>
        /// The metric id serves as both source identifier and name, and the value is stored as
        /// given, null included.
        /// </summary>
        public static MeasurementComponent Single(string metricId, object? value, DateTimeOffset? timestamp = null) => new()
        {
            SourceIdentifier = metricId,
            Name = metricId,
            SourceTimestamp = timestamp,
            Type = MeasurementTypes.Single,
            Data = new SingleMeasurementData { Value = value }
        };

        public static List<MeasurementComponent> Spectrum(IReadOnlyList<double> values, int start, int step,
            StandardIlluminant illuminant, StandardObserver observer, DateTimeOffset? timestamp, ISet<(int Start, int End, int Step)> rasters,
            bool isPercent)
        {
            // Both scales are kept because the stored row and the colorimetry call differ: with
            // isPercent false, 0.42 is passed on as 0.42 and stored as 42.
            var reflectance = isPercent ? values.Select(value => value / 100.0).ToArray() : values.ToArray();
            var percent = isPercent ? values.ToArray() : values.Select(value => value * 100.0).ToArray();
            // Wavelength of the last sample: 31 values from 400 at step 10 give 400 + 30 × 10 =
            // 700.
            var end = start + (values.Count - 1) * step;
            // Because it is a set, repeated rasters collapse, so Metrics emits each raster's
            // metrics once.
            rasters.Add((start, end, step));

            var components = new List<MeasurementComponent>
            {
                Single(CxfMetrics.SpectralMetricId(start, end, step), percent.ToList(), timestamp)
            };
            // The CIELAB rows follow the spectral row and are computed from the 0-1 reflectance
            // under the given illuminant and observer.
            foreach (var lab in Lab(Colorimetry.ReflectanceToLab(reflectance, start, step, illuminant, observer), timestamp))
            {
                components.Add(lab);
            }

            return components;
        }

        /// <summary>
        /// Whether reflectance is on a 0-100 scale, judged by the largest finite value exceeding 2;
        /// an empty or all-zero curve counts as 0-1.
        /// </summary>
        public static bool IsPercent(IEnumerable<double> allValues) => allValues.Where(double.IsFinite).DefaultIfEmpty().Max() > 2.0;

        public static string StableKey(string prefix, string scope, string identity)
        {
            // The newline separator keeps ("a", "bc") and ("ab", "c") from hashing alike.
            var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(scope + "\n" + identity)));
            // Only the first 16 hex characters (64 bits) of the digest follow the prefix.
            return $"{prefix}:{hash[..16]}";
        }

        /// <summary>
        /// Makes source identifiers distinct in place: a later duplicate gets a '#n' counter suffix,
        /// set on both its meta and its component.
        /// </summary>
        public static void DistinctSourceIdentifiers(IEnumerable<MeasurementComponentMetaTuple> tuples)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var tuple in tuples)
            {
                // The meta identifier is preferred. Tuples with neither identifier are skipped and
                // claim no name.
                var identity = tuple.Meta.SourceIdentifier ?? tuple.Component.SourceIdentifier;
                if (identity is null)
                {
                    continue;
                }

                var distinct = identity;
                // Counting starts at 2, so a second "X" becomes "X#2". If an earlier tuple already
                // holds "X#2", the counter goes on to "X#3".
                for (var counter = 2; !seen.Add(distinct); counter++)
                {
                    distinct = $"{identity}#{counter}";
                }

                if (distinct != identity)
                {
                    tuple.Meta.SourceIdentifier = distinct;
                    tuple.Component.SourceIdentifier = distinct;
                }
            }
        }

        /// <summary>
        /// CIELAB as L, a, b, C and h rows.
        /// </summary>
        public static IEnumerable<MeasurementComponent> Lab(Jalsavo.SolneLia.Business.Colour.CieLab lab, DateTimeOffset? timestamp = null) =>
            Lab(new CieLab(lab.L, lab.A, lab.B), timestamp);

        /// <summary>
        /// The five rows are yielded lazily in a fixed L, a, b, C, h order, and all share the
        /// timestamp.
        /// </summary>
        public static IEnumerable<MeasurementComponent> Lab(CieLab lab, DateTimeOffset? timestamp = null)
        {
            yield return Single("LAB_L", lab.L, timestamp);
            yield return Single("LAB_A", lab.A, timestamp);
            yield return Single("LAB_B", lab.B, timestamp);
            yield return Single("LAB_C", lab.Chroma, timestamp);
            yield return Single("LAB_H", lab.HueAngle, timestamp);
        }

        /// <summary>
        /// The meta and the Multiple component share source identifier, name and timestamp, while
        /// the row id goes only on the meta. A blank comment is stored as null.
        /// </summary>
        public static MeasurementComponentMetaTuple Tuple(string rowId, string sourceIdentifier, string name, string group,
            DateTimeOffset? timestamp, string? comment, List<MeasurementComponent> components) => new()
        {
            Meta = new MeasurementMeta
            {
                MeasurementIdentifier = rowId,
                SourceIdentifier = sourceIdentifier,
                Name = name,
                GroupIdentifier = group,
                GroupLabel = null,
                SourceTimestamp = timestamp,
                Comments = string.IsNullOrWhiteSpace(comment) ? null : comment
            },
            Component = new MeasurementComponent
            {
                SourceIdentifier = sourceIdentifier,
                Name = name,
                SourceTimestamp = timestamp,
                Type = MeasurementTypes.Multiple,
                Components = components
            }
        };

        /// <summary>
        /// Every metric the measurements stand on: the static ones and those of each distinct spectrum raster.
        /// </summary>
        public static List<Metric> Metrics(IEnumerable<(int Start, int End, int Step)> rasters)
        {
            // Static metrics come first, then each raster's spectral metrics in the set's
            // enumeration order.
            var metrics = new List<Metric>(CxfMetrics.StaticMetrics());
            foreach (var (start, end, step) in rasters)
            {
                metrics.AddRange(CxfMetrics.SpectralMetrics(start, end, step));
            }

            return metrics;
        }
    }
