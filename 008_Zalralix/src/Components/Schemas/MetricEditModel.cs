/*
 * Keeps metric edits in a detached draft and supplies the rules the metric editor checks against.
 * MetricDraft.From copies a Metric into mutable fields, splitting its DataType into an element
 * type plus an array flag and turning null text into "", and ToMetric reverses this, trimming text
 * and turning blanks back into null. MetricEditUtils links metrics through Parent to another
 * metric's MetricId in a flat list. GetEffective walks that chain nearest first and stops on a
 * repeated id, and GetValidationErrors uses it for most required fields, so an ancestor's value
 * satisfies the check.
 */
using Schema;

namespace Zalralix.Components.Schemas
{
    /// <summary>
    /// Editable copy of a <see cref="Metric"/>, so in-flight edits never mutate
    /// the live schema tree.
    /// </summary>
    public class MetricDraft
    {
        public string MetricId { get; set; } = "";
        public string Category { get; set; } = "";
        public string? Parent { get; set; }
        /// <summary>
        /// BaseDataType and IsArray together stand for the metric's single DataType; From splits it
        /// and ToMetric joins the two again through WithArray.
        /// </summary>
        public DataTypes BaseDataType { get; set; }
        public bool IsArray { get; set; }
        public DisplayMode? DisplayMode { get; set; }
        public string VisualRepresentation { get; set; } = "";
        public string MimeType { get; set; } = "";
        public string Unit { get; set; } = "";
        public string Format { get; set; } = "";
        public int? DecimalPlaces { get; set; }
        public string Range { get; set; } = "";
        public int? ArrayLocation { get; set; }
        /// <summary>Explicit array flag stored on the metric.</summary>
        public bool? IsArrayFlag { get; set; }

        /// <summary>
        /// Keyed by language code: GetValidationErrors and the translation editor look entries up
        /// by code.
        /// </summary>
        public Dictionary<string, string> Names { get; set; } = new();
        public Dictionary<string, string> LongNames { get; set; } = new();
        public List<string> StandardCompliance { get; set; } = new();
        public string CalculationMethod { get; set; } = "";
        public string Notes { get; set; } = "";

        /// <summary>
        /// The dictionaries and the compliance list are built fresh from the metric's, so adding or
        /// removing draft entries does not change the metric's own collections. Example: DataType
        /// IntegerArray gives BaseDataType Integer and IsArray true.
        /// </summary>
        public static MetricDraft From(Metric metric)
        {
            return new MetricDraft
            {
                MetricId = metric.MetricId ?? "",
                Category = metric.Category ?? "",
                Parent = metric.Parent,
                BaseDataType = MetricEditUtils.BaseType(metric.DataType),
                IsArray = MetricEditUtils.IsArrayType(metric.DataType),
                DisplayMode = metric.DisplayMode,
                VisualRepresentation = metric.VisualRepresentation ?? "",
                MimeType = metric.MimeType ?? "",
                Unit = metric.Unit ?? "",
                Format = metric.Format ?? "",
                DecimalPlaces = metric.DecimalPlaces,
                Range = metric.Range ?? "",
                ArrayLocation = metric.ArrayLocation,
                Names = metric.Names != null ? new(metric.Names) : new(),
                LongNames = metric.LongNames != null ? new(metric.LongNames) : new(),
                StandardCompliance = metric.StandardCompliance?.ToList() ?? new(),
                CalculationMethod = metric.CalculationMethod ?? "",
                Notes = metric.Notes ?? "",
                IsArrayFlag = metric.IsArray,
            };
        }

        /// <summary>
        /// Optional text becomes null when blank, and empty LongNames or StandardCompliance become
        /// null, but Names is always passed as a dictionary, even an empty one. MimeType survives
        /// only while BaseDataType is Binary, so a MIME type typed before switching the type to
        /// Decimal is dropped.
        /// </summary>
        public Metric ToMetric()
        {
            return new Metric(
                MetricId.Trim(),
                Category.Trim(),
                Names.Count > 0 ? Names : new Dictionary<string, string>(),
                MetricEditUtils.WithArray(BaseDataType, IsArray),
                Parent: NullIfEmpty(Parent),
                Unit: NullIfEmpty(Unit),
                DecimalPlaces: DecimalPlaces,
                Range: NullIfEmpty(Range),
                Format: NullIfEmpty(Format),
                ArrayLocation: ArrayLocation,
                MimeType: BaseDataType == DataTypes.Binary ? NullIfEmpty(MimeType) : null,
                StandardCompliance: StandardCompliance.Count > 0 ? StandardCompliance.ToArray() : null,
                CalculationMethod: NullIfEmpty(CalculationMethod),
                Notes: NullIfEmpty(Notes),
                DisplayMode: DisplayMode,
                LongNames: LongNames.Count > 0 ? LongNames : null,
                IsArray: IsArrayFlag,
                VisualRepresentation: NullIfEmpty(VisualRepresentation));
        }

        private static string? NullIfEmpty(string? value)
        {
            // Whitespace-only input counts as empty: "  mm " becomes "mm" and "   " becomes null.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }

    /// <summary>
    /// Shared helpers for the per-metric schema editor: the array / base-type
    /// split, parent-chain inheritance resolution, and the "what is missing"
    /// rules.
    /// </summary>
    public static class MetricEditUtils
    {
        /// <summary>
        /// Pairs of language code and display name; the translation editor offers the codes in this
        /// order and uses the names in its labels.
        /// </summary>
        public static readonly (string Code, string Name)[] CommonLanguages =
        {
            ("en", "English"), ("de", "German"), ("fr", "French"), ("es", "Spanish"),
            ("it", "Italian"), ("es-MX", "Spanish (Mexico)"), ("pt", "Portuguese"),
            ("pt-BR", "Portuguese (Brazil)"), ("nl", "Dutch"), ("pl", "Polish"),
            ("ru", "Russian"), ("zh-Hans", "Chinese (Simplified)"),
            ("zh-Hant", "Chinese (Traditional)"), ("ja", "Japanese"), ("sv", "Swedish"),
            ("es-ES", "Spanish (Spain)"), ("fr-CA", "French (Canada)"),
        };

        public static readonly string[] CommonUnits =
        {
            "sec", "ms", "us", "m", "s", "m/s", "%", "#", "rpm", "g", "vdC", "vpp",
            "mm/s^2", "m/s^2", "rad", "kg", "N", "Nm", "s^2/rad", "deg/s", "deg/s^2", "lbs/rpm",
        };

        public static readonly string[] CommonStandards =
        {
            "ISO 13374-1", "ISO 13374-2", "ISO 13374-4", "ISO 15326", "ISO 2041",
            "ISO 13373-2", "ISO 17359", "ISO 13373", "ISO 21919-2",
        };

        /// <summary>
        /// Only element types are listed because the array choice is kept apart as a flag and added
        /// back by WithArray.
        /// </summary>
        public static readonly DataTypes[] BaseDataTypes =
        {
            DataTypes.String, DataTypes.Integer, DataTypes.Decimal,
            DataTypes.Binary, DataTypes.Boolean,
        };

        /// <summary>True when the data type is one of the array variants.</summary>
        public static bool IsArrayType(DataTypes type)
        {
            return type is DataTypes.StringArray or DataTypes.IntegerArray or DataTypes.DecimalArray
                or DataTypes.BooleanArray or DataTypes.BinaryArray;
        }

        /// <summary>Strips the array variant, keeping the element type.</summary>
        public static DataTypes BaseType(DataTypes type)
        {
            // Types that are not array variants pass through unchanged, so BaseType(String) is
            // String.
            return type switch
            {
                DataTypes.StringArray => DataTypes.String,
                DataTypes.IntegerArray => DataTypes.Integer,
                DataTypes.DecimalArray => DataTypes.Decimal,
                DataTypes.BinaryArray => DataTypes.Binary,
                DataTypes.BooleanArray => DataTypes.Boolean,
                _ => type,
            };
        }

        /// <summary>Combines a base data type with the array flag.</summary>
        public static DataTypes WithArray(DataTypes type, bool isArray)
        {
            // With the flag off, an array variant is reduced to its element type:
            // WithArray(IntegerArray, false) gives Integer.
            if (!isArray)
            {
                return BaseType(type);
            }

            // Any type outside the five known element types falls through unchanged, so
            // WithArray(x, true) does not always return an array variant.
            return BaseType(type) switch
            {
                DataTypes.String => DataTypes.StringArray,
                DataTypes.Integer => DataTypes.IntegerArray,
                DataTypes.Decimal => DataTypes.DecimalArray,
                DataTypes.Binary => DataTypes.BinaryArray,
                DataTypes.Boolean => DataTypes.BooleanArray,
                _ => type,
            };
        }

        /// <summary>
        /// A linear search by MetricId that takes the first match. A Parent that names no metric in
        /// the list gives null, so that metric behaves like a root for inheritance.
        /// </summary>
        public static Metric? FindParent(Metric metric, IReadOnlyList<Metric> all)
        {
            if (metric.Parent == null)
            {
                return null;
            }

            return all.FirstOrDefault(m => m.MetricId == metric.Parent);
        }

        /// <summary>
        /// Number of ancestors above the metric; guards against parent cycles
        /// (a cyclic chain reports just under its length).
        /// </summary>
        public static int GetInheritanceLevel(Metric metric, IReadOnlyList<Metric> all)
        {
            int level = 0;
            var seen = new HashSet<string> { metric.MetricId };
            var parent = FindParent(metric, all);
            // Stops at the root or at the first repeated id. A → B → C gives 2; in the cycle A → B
            // → A, B is counted, then A is already seen, giving 1.
            while (parent != null && seen.Add(parent.MetricId))
            {
                level++;
                parent = FindParent(parent, all);
            }

            return level;
        }

        /// <summary>Every transitive child of the metric, excluding the metric itself.</summary>
        public static HashSet<string> GetDescendantIds(string metricId, IReadOnlyList<Metric> all)
        {
            var result = new HashSet<string>();
            CollectDescendants(metricId, all, result);
            return result;
        }

        private static void CollectDescendants(string metricId, IReadOnlyList<Metric> all, HashSet<string> result)
        {
            // Every level rescans the whole list for children. The result set doubles as the
            // visited set, so a branch is only entered once and a cycle ends the recursion.
            foreach (var child in all.Where(m => m.Parent == metricId))
            {
                if (result.Add(child.MetricId))
                {
                    CollectDescendants(child.MetricId, all, result);
                }
            }
        }

        /// <summary>
        /// Walks the parent chain (nearest first) and returns the first non-empty
        /// value found; null/empty values are treated as absent.
        /// </summary>
        public static T? GetEffective<T>(Metric metric, Func<Metric, T?> selector, IReadOnlyList<Metric> all)
        {
            // The metric itself is checked first, then each ancestor. Example: the metric's Unit
            // is "" and its parent's is "mm", so "mm" is returned. With no value anywhere the
            // default comes back, which is null for the string, dictionary, array and int?
            // selectors used here.
            Metric? current = metric;
            var seen = new HashSet<string>();
            while (current != null && seen.Add(current.MetricId))
            {
                var value = selector(current);
                if (!IsEmpty(value))
                {
                    return value;
                }

                current = FindParent(current, all);
            }

            return default;
        }

        /// <summary>True when this metric leaves the field empty but an ancestor supplies it.</summary>
        public static bool IsInherited<T>(Metric metric, Func<Metric, T?> selector, IReadOnlyList<Metric> all)
        {
            // GetEffective also starts at the metric, so when the metric's own value is empty, any
            // value it finds must come from an ancestor.
            return IsEmpty(selector(metric))
                && !IsEmpty(GetEffective(metric, selector, all));
        }

        private static bool IsEmpty(object? value)
        {
            // Only null, "", empty string dictionaries and empty string arrays count as empty. A
            // whitespace string counts as set, and a DecimalPlaces of 0 is boxed to a non-null
            // int, so it counts as set.
            return value switch
            {
                null => true,
                string text => text.Length == 0,
                Dictionary<string, string> dict => dict.Count == 0,
                string[] array => array.Length == 0,
                _ => false,
            };
        }

        /// <summary>
        /// Names (in display order) of the required fields still missing once
        /// ancestry is considered; empty when the metric is complete.
        /// </summary>
        public static List<string> GetValidationErrors(Metric metric, ValidationOptions options, IReadOnlyList<Metric> all)
        {
            // Errors appear in the fixed order of the checks below. Each check runs only when its
            // option is on.
            var errors = new List<string>();

            // An inherited unit satisfies this check.
            if (options.Unit && string.IsNullOrEmpty(GetEffective(metric, m => m.Unit, all)))
            {
                errors.Add("Unit");
            }

            // Category, Parent and Notes are checked on the metric alone; an ancestor's value does
            // not count.
            if (options.Category && string.IsNullOrEmpty(metric.Category))
            {
                errors.Add("Category");
            }

            if (options.Names)
            {
                var names = GetEffective(metric, m => m.Names, all);
                if (names == null || names.Count == 0)
                {
                    errors.Add("Names");
                }
            }

            if (options.LongNames)
            {
                var longNames = GetEffective(metric, m => m.LongNames, all);
                if (longNames == null || longNames.Count == 0)
                {
                    errors.Add("Long names");
                }
            }

            if (options.Parent && string.IsNullOrEmpty(metric.Parent))
            {
                errors.Add("Parent");
            }

            if (options.MimeType && string.IsNullOrEmpty(GetEffective(metric, m => m.MimeType, all)))
            {
                errors.Add("MIME type");
            }

            // A DecimalPlaces of 0 counts as present; only null everywhere on the chain fails.
            if (options.DecimalPlaces && GetEffective(metric, m => m.DecimalPlaces, all) == null)
            {
                errors.Add("Decimal places");
            }

            if (options.Range && string.IsNullOrEmpty(GetEffective(metric, m => m.Range, all)))
            {
                errors.Add("Range");
            }

            if (options.Format && string.IsNullOrEmpty(GetEffective(metric, m => m.Format, all)))
            {
                errors.Add("Format");
            }

            if (options.VisualRepresentation && string.IsNullOrEmpty(GetEffective(metric, m => m.VisualRepresentation, all)))
            {
                errors.Add("Visual representation");
            }

            if (options.Standards)
            {
                // An empty array on this metric is skipped by GetEffective, so a parent's
                // non-empty list is used.
                var standards = GetEffective(metric, m => m.StandardCompliance, all);
                if (standards == null || standards.Length == 0)
                {
                    errors.Add("Standards");
                }
            }

            if (options.Notes && string.IsNullOrEmpty(metric.Notes))
            {
                errors.Add("Notes");
            }

            if (options.Languages)
            {
                // Uses the nearest non-empty Names dictionary, not a merge of the chain. Example:
                // SelectedLanguages ["en", "de"], the metric has {en} and its parent has {de}: the
                // metric's dictionary wins and "Name (de)" is reported.
                var names = GetEffective(metric, m => m.Names, all);
                errors.AddRange(options.SelectedLanguages
                    .Where(code => names == null || !names.ContainsKey(code))
                    .Select(code => "Name (" + code + ")"));
            }

            return errors;
        }

        /// <summary>
        /// Which completeness checks apply and which languages count.
        /// </summary>
        public class ValidationOptions
        {
            public bool Enabled { get; set; }
            public bool Unit { get; set; } = true;
            public bool Category { get; set; } = true;
            public bool Names { get; set; } = true;
            public bool LongNames { get; set; } = true;
            public bool Parent { get; set; } = true;
            public bool MimeType { get; set; } = true;
            public bool DecimalPlaces { get; set; } = true;
            public bool Range { get; set; } = true;
            public bool Format { get; set; } = true;
            public bool VisualRepresentation { get; set; } = true;
            public bool Standards { get; set; } = true;
            public bool Notes { get; set; } = true;
            /// <summary>
            /// Off by default, unlike the other checks; SelectedLanguages is only read when this is
            /// true.
            /// </summary>
            public bool Languages { get; set; }
            public List<string> SelectedLanguages { get; set; } = new();
        }
    }
}
