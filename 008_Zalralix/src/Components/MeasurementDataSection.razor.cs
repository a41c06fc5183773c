/*
 * Shows a measurement's data as a searchable grid of category cards, with a "General" card of meta
 * values first. OnParametersSet rebuilds the full list of groups from Measurement and Bundle.
 * BuildRenderTree reads the filtered view from VisibleGroups, so typing in the search box narrows
 * what is shown without rebuilding any rows. Each value goes through CreateRow, which chooses an
 * inline, text-block or chip-list layout, and CardClass sizes each card from that mix of layouts.
 * The search handlers only change _filter; the callbacks are created with this component as
 * receiver, so each event re-renders it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Helpers;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Schema;

namespace Zalralix.Components
{
    /// <summary>
    /// Measurement tab showing all measurement data, grouped into category sections
    /// instead of one flat label/value table.
    /// </summary>
    public class MeasurementDataSection : ComponentBase
    {
        /// <summary>
        /// Display names for well-known metric categories. Anything else falls
        /// back to the category string itself.
        /// </summary>
        private static readonly Dictionary<string, string> CategoryNames = new(StringComparer.OrdinalIgnoreCase) {
            ["appearance"] = "Appearance",
            ["bloom"] = "Bloom",
            ["board"] = "Board",
            ["clarity"] = "Clarity",
            ["cleanliness"] = "Cleanliness",
            ["color"] = "Color",
            ["contrast"] = "Contrast",
            ["crease"] = "Crease",
            ["cross-cut"] = "Cross-Cut",
            ["curvature"] = "Curvature",
            ["device"] = "Device",
            ["drill"] = "Drill",
            ["formula"] = "Formula",
            ["gloss"] = "Gloss",
            ["haze"] = "Haze",
            ["imagelab"] = "Imagelab",
            ["micro-peaks"] = "Micro Peaks",
            ["opacity"] = "Opacity",
            ["prediction"] = "Prediction",
            ["project"] = "Project",
            ["recalculation"] = "Recalculation",
            ["roi"] = "ROI",
            ["roughness"] = "Roughness",
            ["scratch"] = "Scratch",
            ["sharpness"] = "Sharpness",
            ["sparkle"] = "Sparkle",
            ["surface"] = "Surface",
            ["tension"] = "Tension",
            ["texture"] = "Texture",
            ["thickness"] = "Thickness",
            ["transmission"] = "Transmission",
            ["waviness"] = "Waviness",
            ["waviness-pci"] = "PCI Waviness",
        };

        /// <summary>
        /// Values longer than this always render as a wrapping text block below
        /// the label.
        /// </summary>
        private const int InlineValueMaxLength = 24;

        /// <summary>Scope attribute that ties the markup to the component's stylesheet.</summary>
        private const string CssScope = "b-1rtdhbly57";

        /// <summary>The measurement whose data is shown.</summary>
        [Parameter, EditorRequired]
        public CompactMeasurement Measurement { get; set; }

        /// <summary>The layout bundle, supplies metric names, order and types.</summary>
        [Parameter]
        public MeasurementBundle Bundle { get; set; }

        /// <summary>
        /// Localizer for every visible string: the search UI, the "General" and "Other" titles,
        /// known category names and meta names that have no bundle metric.
        /// </summary>
        [Inject]
        private IStringLocalizer<Global> L { get; set; }

        /// <summary>
        /// Full, unfiltered groups, replaced on every parameter set. The order is "General" first,
        /// then metric categories in the order each first appears in Bundle.Metrics.
        /// </summary>
        private List<Group> _groups = new();
        /// <summary>
        /// Raw search text exactly as typed. It is echoed back into the input's value attribute, so
        /// it is only trimmed at match time.
        /// </summary>
        private string _filter = "";

        /// <summary>
        /// Groups and rows after the search filter. Groups without a match are
        /// dropped entirely so searching never leaves empty headlines behind.
        /// </summary>
        private List<Group> VisibleGroups {
            get {
                // A blank or whitespace-only filter returns the stored list itself rather than a
                // filtered copy.
                if (string.IsNullOrWhiteSpace(_filter)) {
                    return _groups;
                }
                // Builds new Group objects, so _groups is never changed by filtering. A row
                // matches on its name or its value text; for list rows that text is the joined
                // displayed chips, so hidden chips cannot match. For example, " gloss " is trimmed
                // to "gloss" and matches any name containing "Gloss".
                var needle = _filter.Trim();
                return _groups
                    .Select(group => new Group(
                        group.Title,
                        group.Rows.Where(row => row.Name.Contains(needle, StringComparison.CurrentCultureIgnoreCase) ||
                                                row.Value.Contains(needle, StringComparison.CurrentCultureIgnoreCase))
                            .ToList()))
                    .Where(group => group.Rows.Count > 0)
                    .ToList();
            }
        }

        /// <summary>
        /// Counts all rows, ignoring the filter, so the number beside the search box stays the full
        /// total while searching.
        /// </summary>
        private int TotalRowCount => _groups.Sum(group => group.Rows.Count);

        /// <summary>
        /// Sequence numbers are fixed per source position, and the same number is reused on each
        /// loop iteration, which Blazor's diffing expects. When editing, keep each number unique
        /// within this method and in source order. Every element gets the CssScope attribute so the
        /// scoped stylesheet applies to it.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder) {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "data-view");
            builder.AddAttribute(2, CssScope);

            // Search bar with the total value count.
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "data-filter");
            builder.AddAttribute(5, CssScope);
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "data-search");
            builder.AddAttribute(8, CssScope);
            builder.OpenComponent<LucideIcon>(9);
            builder.AddComponentParameter(10, "Name", "search");
            builder.AddComponentParameter(11, "Size", 14);
            builder.CloseComponent();
            builder.AddMarkupContent(12, " ");
            builder.OpenElement(13, "input");
            builder.AddAttribute(14, "placeholder", L["Find a value"].Value);
            // One-way binding: the input shows _filter, and oninput writes it back on every
            // keystroke, so filtering is live.
            builder.AddAttribute(15, "value", _filter);
            builder.AddAttribute(16, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnFilterInput));
            builder.AddAttribute(17, CssScope);
            builder.CloseElement();
            // The clear button appears for any non-empty text, including whitespace-only text that
            // VisibleGroups treats as no filter.
            if (!string.IsNullOrEmpty(_filter)) {
                builder.OpenElement(18, "button");
                builder.AddAttribute(19, "class", "data-search-clear");
                builder.AddAttribute(20, "title", L["Clear search"].Value);
                builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearFilter));
                builder.AddAttribute(22, CssScope);
                builder.OpenComponent<LucideIcon>(23);
                builder.AddComponentParameter(24, "Name", "x");
                builder.AddComponentParameter(25, "Size", 13);
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(26, " ");
            builder.OpenElement(27, "span");
            builder.AddAttribute(28, "class", "data-count");
            builder.AddAttribute(29, CssScope);
            // The pluralisation helper picks the singular or plural pattern for TotalRowCount.
            builder.AddContent(30, LocalizerPlural.Plural(L, TotalRowCount, "{0} value", "{0} values"));
            builder.CloseElement();
            builder.CloseElement();

            var visibleGroups = VisibleGroups;
            // This empty state also appears when there are no rows at all, for example when
            // Measurement or Bundle is null, not only when a search matches nothing.
            if (visibleGroups.Count == 0) {
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "data-empty");
                builder.AddAttribute(33, CssScope);
                builder.OpenComponent<LucideIcon>(34);
                builder.AddComponentParameter(35, "Name", "search-x");
                builder.AddComponentParameter(36, "Size", 34);
                builder.CloseComponent();
                builder.AddMarkupContent(37, " ");
                builder.OpenElement(38, "span");
                builder.AddAttribute(39, CssScope);
                builder.AddContent(40, L["No value matches the search."].Value);
                builder.CloseElement();
                builder.CloseElement();
            } else {
                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "data-sections");
                builder.AddAttribute(43, CssScope);
                builder.OpenElement(44, "div");
                builder.AddAttribute(45, "class", "data-grid");
                builder.AddAttribute(46, CssScope);
                foreach (var group in visibleGroups) {
                    builder.OpenElement(47, "section");
                    // The card class carries the grid span computed from the group's row kinds.
                    builder.AddAttribute(48, "class", CardClass(group));
                    builder.AddAttribute(49, CssScope);
                    builder.OpenElement(50, "header");
                    builder.AddAttribute(51, CssScope);
                    builder.OpenElement(52, "h4");
                    builder.AddAttribute(53, CssScope);
                    builder.AddContent(54, group.Title);
                    builder.CloseElement();
                    builder.AddMarkupContent(55, " ");
                    builder.OpenElement(56, "span");
                    builder.AddAttribute(57, "class", "group-count");
                    builder.AddAttribute(58, CssScope);
                    builder.AddContent(59, group.Rows.Count);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(60, " ");
                    builder.OpenElement(61, "dl");
                    builder.AddAttribute(62, CssScope);
                    foreach (var row in group.Rows) {
                        builder.OpenElement(63, "div");
                        builder.AddAttribute(64, "class", RowClass(row));
                        builder.AddAttribute(65, CssScope);
                        // List rows put the unit beside the label, because the value is a run of
                        // chips. Inline and text rows put the unit after the value instead.
                        if (row.Kind == RowKind.List) {
                            builder.OpenElement(66, "dt");
                            builder.AddAttribute(67, "title", row.Name);
                            builder.AddAttribute(68, CssScope);
                            builder.AddContent(69, row.Name);
                            if (!string.IsNullOrEmpty(row.Unit)) {
                                builder.OpenElement(70, "span");
                                builder.AddAttribute(71, "class", "metric-unit");
                                builder.AddAttribute(72, CssScope);
                                builder.AddContent(73, row.Unit);
                                builder.CloseElement();
                            }
                            builder.CloseElement();
                            builder.AddMarkupContent(74, " ");
                            builder.OpenElement(75, "dd");
                            builder.AddAttribute(76, "class", "metric-chips");
                            builder.AddAttribute(77, CssScope);
                            // Items holds only the entries returned by ToDisplayItems; entries
                            // beyond them are counted in HiddenCount and shown as one "+N more"
                            // chip.
                            foreach (var item in row.Items) {
                                builder.OpenElement(78, "span");
                                builder.AddAttribute(79, "class", "metric-chip");
                                builder.AddAttribute(80, CssScope);
                                builder.AddContent(81, item);
                                builder.CloseElement();
                            }
                            if (row.HiddenCount > 0) {
                                builder.OpenElement(82, "span");
                                builder.AddAttribute(83, "class", "metric-chip metric-chip-more");
                                builder.AddAttribute(84, CssScope);
                                // The localizer formats the hidden count into the translated
                                // pattern.
                                builder.AddContent(85, L["+{0} more", row.HiddenCount].Value);
                                builder.CloseElement();
                            }
                            builder.CloseElement();
                        } else {
                            // Inline and text rows share this markup. They differ only by the
                            // class that RowClass puts on the wrapping div.
                            builder.OpenElement(86, "dt");
                            builder.AddAttribute(87, "title", row.Name);
                            builder.AddAttribute(88, CssScope);
                            builder.AddContent(89, row.Name);
                            builder.CloseElement();
                            builder.AddMarkupContent(90, " ");
                            builder.OpenElement(91, "dd");
                            builder.AddAttribute(92, CssScope);
                            builder.OpenElement(93, "span");
                            builder.AddAttribute(94, "class", "metric-value");
                            builder.AddAttribute(95, CssScope);
                            builder.AddContent(96, row.Value);
                            builder.CloseElement();
                            if (!string.IsNullOrEmpty(row.Unit)) {
                                builder.OpenElement(97, "span");
                                builder.AddAttribute(98, "class", "metric-unit");
                                builder.AddAttribute(99, CssScope);
                                builder.AddContent(100, row.Unit);
                                builder.CloseElement();
                            }
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        private void OnFilterInput(ChangeEventArgs args) {
            // A null event value becomes an empty filter, which shows every group.
            _filter = args.Value?.ToString() ?? "";
        }

        private void ClearFilter() {
            _filter = "";
        }

        /// <summary>
        /// Runs on every parameter update, so rows are rebuilt whenever the parent re-renders. The
        /// search text survives these rebuilds.
        /// </summary>
        protected override void OnParametersSet() {
            BuildRows();
        }

        private void BuildRows() {
            // Reset first so that a null Measurement or Bundle leaves no stale rows from an
            // earlier render.
            _groups = new List<Group>();
            if (Measurement == null || Bundle == null) {
                return;
            }

            // Meta first, they carry the device and project context.
            var meta = BuildMetaRows();
            // The "General" card is only added when at least one meta value survives the filtering
            // in BuildMetaRows.
            if (meta.Count > 0) {
                _groups.Add(new Group(L["General"].Value, meta));
            }

            // Metric groups are appended after "General", so meta values always lead.
            BuildMetricGroups();
        }

        private List<Row> BuildMetaRows() {
            var rows = new List<Row>();
            foreach (var data in Measurement.Meta) {
                // Null values and blank strings are dropped, so empty meta fields never produce
                // rows.
                if (data.Value == null) {
                    continue;
                }
                if (data.Value is string text && string.IsNullOrWhiteSpace(text)) {
                    continue;
                }

                // The display name comes from the bundle's meta metric when one matches by id.
                // Otherwise the MetricId, minus a leading "Meta_", is used as the localizer key;
                // for example "Meta_Device" looks up "Device".
                var metric = Bundle.Meta.FirstOrDefault(m => m.MetricId == data.MetricId);
                var name = metric != null
                    ? metric.MetaDisplayName(L)
                    : L[data.MetricId.StartsWith("Meta_", StringComparison.Ordinal)
                        ? data.MetricId["Meta_".Length..]
                        : data.MetricId].Value;

                // Meta rows never carry a unit. When metric is null, CreateRow formats the value
                // with plain ToString.
                rows.Add(CreateRow(name, data.Value, metric, null));
            }
            return rows;
        }

        /// <summary>
        /// Groups visible metrics by Category in bundle order and appends the groups to _groups.
        /// </summary>
        private void BuildMetricGroups() {
            // Container metrics like Color_South_Mode are shown through their
            // array leaves and not as rows of their own.
            var parents = Bundle.Metrics
                .Where(m => m.ArrayLocation != null && m.Parent != null)
                .Select(m => m.Parent)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // The case-insensitive dictionary merges categories that differ only in case. The list
            // keeps the first-seen order for rendering. For example, categories "Gloss", "haze",
            // "gloss" give two cards, Gloss and Haze, and the third metric joins the first card.
            var groups = new Dictionary<string, Group>(StringComparer.OrdinalIgnoreCase);
            var orderedGroups = new List<Group>();

            foreach (var metric in Bundle.Metrics) {
                // Hidden metrics never get rows.
                if (metric.DisplayMode == DisplayMode.Hidden) {
                    continue;
                }
                // Metrics whose DataType falls in either numeric range are skipped entirely.
                if (metric.DataType is >= (DataTypes)4 and <= (DataTypes)6 or >= (DataTypes)11 and <= (DataTypes)13) {
                    continue;
                }
                // A container is skipped only when it is not itself a leaf; its leaves, which have
                // ArrayLocation set, still get their own rows.
                if (metric.ArrayLocation == null && parents.Contains(metric.MetricId)) {
                    continue;
                }

                // A missing value, or a leaf whose index could not be resolved, produces no row.
                var value = ResolveValue(metric);
                if (value == null) {
                    continue;
                }

                // An empty unit and "a.u." are both treated as no unit, so no unit label is shown.
                var unit = !string.IsNullOrEmpty(metric.Unit) && metric.Unit != "a.u."
                    ? metric.Unit
                    : null;
                var row = CreateRow(metric.DisplayName(), value, metric, unit);
                // This check runs after formatting, so a non-null value that formats to blank text
                // is still dropped.
                if (string.IsNullOrWhiteSpace(row.Value)) {
                    continue;
                }

                // A null category shares the empty key, which CategoryTitle turns into "Other".
                var categoryKey = metric.Category ?? string.Empty;
                if (!groups.TryGetValue(categoryKey, out var group)) {
                    group = new Group(CategoryTitle(categoryKey), new List<Row>());
                    groups[categoryKey] = group;
                    orderedGroups.Add(group);
                }
                group.Rows.Add(row);
            }

            _groups.AddRange(orderedGroups);
        }

        /// <summary>
        /// Builds a display row for a value. Vector values become a list row with
        /// one chip per displayed item.
        /// </summary>
        private static Row CreateRow(string name, object value, Metric metric, string unit) {
            // Strings are excluded because they are themselves enumerable (of chars). Without a
            // metric, an enumerable value falls through to ToString.
            if (metric != null && value is System.Collections.IEnumerable enumerable and not string) {
                var list = enumerable.ToDisplayItems(metric, 8);
                // Collapsing applies only when nothing was cut off; a truncated list with one
                // shown item still renders as chips.
                if (list.Items.Count == 1 && !list.IsTruncated) {
                    // A vector with one element is just that value, no container to show.
                    return ScalarRow(name, list.Items[0], unit);
                }
                // The joined text is what the search and the blank-value check in
                // BuildMetricGroups look at for list rows.
                var joined = string.Join(", ", list.Items);
                return new Row(name, joined, unit, RowKind.List, list.Items, list.HiddenCount, false);
            }

            var text = metric != null
                ? value.ToDisplayString(metric, 8)
                : value.ToString() ?? "";
            return ScalarRow(name, text, unit);
        }

        private static Row ScalarRow(string name, string text, string unit) {
            // With a limit of 24, "12.5" stays inline beside its label, while a 30-character value
            // becomes a wrapping text row.
            if (text.Length <= InlineValueMaxLength) {
                return new Row(name, text, unit, RowKind.Inline, Array.Empty<string>(), 0, false);
            }
            // Single long tokens are serials, pico points, file names: monospace them.
            var monospace = !text.Contains(' ');
            return new Row(name, text, unit, RowKind.Text, Array.Empty<string>(), 0, monospace);
        }

        /// <summary>
        /// Wide cards for groups with many or long values. Single rows stay narrow
        /// so they do not dominate the grid. The span is capped at 4.
        /// </summary>
        private static string CardClass(Group group) {
            // Text and list rows weigh more than inline rows.
            var weight = group.Rows.Sum(row => row.Kind switch {
                RowKind.Text => 1.5,
                RowKind.List => 2.5,
                _ => 1.0,
            });
            // Maps weight to a span of 1 to 4. One inline row gives (1+1+0.5)/5.5 = 0.45, which
            // rounds to 0 and is clamped to 1. Seven inline rows give 8.5/5.5 = 1.55, so span 2.
            // Five list rows (weight 12.5) give 14/5.5 = 2.55, so span 3. Span 4 starts at weight
            // 18, for example eighteen inline rows.
            var span = Math.Clamp((int)Math.Round((1 + weight + 0.5) / 5.5), 1, 4);
            // Span 1 gets no modifier class, so the stylesheet's default card width applies.
            return span == 1 ? "data-card" : $"data-card data-card-span-{span}";
        }

        private static string RowClass(Row row) {
            var kind = row.Kind switch {
                RowKind.Text => "metric-row metric-row-text",
                RowKind.List => "metric-row metric-row-list",
                _ => "metric-row metric-row-inline",
            };
            // Monospace is only ever set on text rows, so it adds the mono class on top of the
            // text-row class.
            return row.Monospace ? kind + " metric-mono" : kind;
        }

        /// <summary>
        /// Returns the value for a metric, indexing into the parent container when
        /// the metric is listed as a single array leaf.
        /// </summary>
        private object ResolveValue(Metric metric) {
            // For an array leaf, the value is taken from the parent container rather than from the
            // leaf's own id.
            if (metric.ArrayLocation is int index && metric.Parent != null) {
                // A missing parent, a non-enumerable parent or a string parent yields null, so the
                // leaf gets no row.
                if (Measurement.GetDataFor(metric.Parent) is not System.Collections.IEnumerable parent || parent is string) {
                    return null;
                }
                // Indexes the sequence returned by Flatten at ArrayLocation. An index past the end
                // gives null, and the row is skipped.
                return parent.Flatten().ElementAtOrDefault(index);
            }
            // Non-leaf metrics read their value directly by MetricId.
            return Measurement.GetDataFor(metric.MetricId);
        }

        private string CategoryTitle(string category) {
            // Known categories map to a display name that is then passed through the localizer.
            if (CategoryNames.TryGetValue(category, out var key)) {
                return L[key].Value;
            }
            // Unknown categories are not localized; only their first character is uppercased, so
            // "foo-bar" becomes "Foo-bar". An empty category becomes "Other".
            return category.Length == 0
                ? L["Other"].Value
                : char.ToUpperInvariant(category[0]) + category[1..];
        }

        /// <summary>How a value is laid out inside its card.</summary>
        private enum RowKind
        {
            /// <summary>Value on the same line as the label.</summary>
            Inline,
            /// <summary>Value as a wrapping text block.</summary>
            Text,
            /// <summary>Values as chips.</summary>
            List,
        }

        /// <summary>
        /// Value always holds the row text, joined with ", " for lists. Items and HiddenCount are
        /// only filled for list rows; other rows get an empty array and 0.
        /// </summary>
        private sealed record Row(string Name, string Value, string Unit, RowKind Kind,
            IReadOnlyList<string> Items, int HiddenCount, bool Monospace);

        /// <summary>
        /// Rows is mutable because BuildMetricGroups adds rows to a group after creating it;
        /// VisibleGroups builds fresh Group objects instead of changing these.
        /// </summary>
        private sealed record Group(string Title, List<Row> Rows);
    }
}
