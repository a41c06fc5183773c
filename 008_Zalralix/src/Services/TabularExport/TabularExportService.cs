/*
 * Turns a measurement bundle and its measurements into a TabularReport of columns and rows. The
 * selection decides which meta and data metrics are used. The formula context, the active
 * references and the category defaults are each fetched at most once, before any row is built, and
 * only when the selection needs them. Every row is then built against those same inputs. The cells
 * in a row line up with the column list by position: Index, Name, the meta metrics, then the data
 * metrics. Only data cells can carry a color: a formula column's own color, a row rule color, or
 * the worst reference tolerance tier, tinted toward white.
 */
using System.Globalization;
using AutomaticInterface;
using Microsoft.Extensions.Localization;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.Vault.Formulas;
using Jalsavo.Vault.TabularExport.Model;
using Schema;

namespace Zalralix.Services.TabularExport;

/// <summary>
/// Builds the tabular projection of a measurement bundle - columns for the selected metrics and
/// rows with their recomputed, colorized values. The encodings that turn the report into a
/// spreadsheet all consume the result; the service knows nothing about any of them.
/// </summary>
[GenerateAutomaticInterface]
public class TabularExportService : ITabularExportService
{
    private IComparisonService _comparisonService;
    private IFormulaContextService _formulaContextService;
    private ICategoryService _categoryService;
    private IStringLocalizer<Global> _localizer;

    public TabularExportService(IComparisonService comparisonService, IFormulaContextService formulaContextService, ICategoryService categoryService, IStringLocalizer<Global> localizer)
    {
        _comparisonService = comparisonService;
        _formulaContextService = formulaContextService;
        _categoryService = categoryService;
        _localizer = localizer;
    }

    public async Task<TabularReport> BuildReportAsync(MeasurementBundle bundle, IReadOnlyList<CompactMeasurement> measurements, TabularExportSelection selection, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        // Meta_Index and Meta_Name are left out because the fixed Index and Name columns already
        // cover them. When meta columns are off, only those two fixed columns lead.
        var metaMetrics = selection.IncludeMetaColumns ? bundle.Meta.Where(metric => metric.MetricId != "Meta_Index" && metric.MetricId != "Meta_Name").ToList() : [];
        // Columns follow the order of bundle.Metrics, not the order of the set. Selected IDs that
        // the bundle lacks are dropped without notice.
        var dataMetrics = bundle.Metrics.Where(metric => selection.MetricIds.Contains(metric.MetricId)).ToList();

        // With colors off, formulaContext stays null and references stays empty, so
        // ResolveCellColor returns null for every cell. A bundle without an Identifier also gets
        // no references.
        var formulaContext = selection.ApplyColors ? await _formulaContextService.GetContextForBundle(bundle) : null;
        var references = selection.ApplyColors && bundle.Identifier != null ? await _comparisonService.GetActiveReferencesForBundle(bundle.Identifier) : [];
        // The cast gives both branches of the conditional the same type.
        var categoryDefaults = selection.IncludeMetaColumns ? await CategoryColumns.ResolveDefaultMetaValues(bundle, _categoryService) : (IReadOnlyDictionary<string, string>)new Dictionary<string, string>();

        // Index and Name are always added, even when IncludeMetaColumns is false.
        var columns = new List<TabularColumn>
                      {
                          new TabularColumn
                          {
                              Id = "Meta_Index",
                              Header = _localizer["Index"],
                              DataType = TabularDataType.Number
                          },
                          new TabularColumn
                          {
                              Id = "Name",
                              Header = _localizer["Name"],
                              DataType = TabularDataType.Text
                          }
                      };
        // This order must match the order of cells in BuildRow, because cells are matched to
        // columns only by position.
        columns.AddRange(metaMetrics.Select(metric => ToColumn(metric, MetricDisplayNames.MetaDisplayName(metric, _localizer))));
        columns.AddRange(dataMetrics.Select(metric => ToColumn(metric, MetricDisplayNames.DisplayName(metric))));

        var rows = new List<TabularRow>();
        for (var index = 0; index < measurements.Count; index++)
        {
            // Cancellation is checked before each row; once it fires, the method throws and
            // returns no partial report.
            cancellationToken.ThrowIfCancellationRequested();
            rows.Add(BuildRow(measurements[index], metaMetrics, dataMetrics, formulaContext, references, categoryDefaults));
            // Progress is the fraction of rows built, so 4 measurements report 0.25, 0.5, 0.75 and
            // 1.0. An empty list reports nothing, so there is no division by zero.
            progress?.Report((index + 1) / (double)measurements.Count);
        }

        return new TabularReport
               {
                   Title = bundle.Name,
                   Columns = columns,
                   Rows = rows
               };
    }

    /// <summary>
    /// Decimal and Integer both map to Number, but only Decimal carries DecimalPlaces; an Integer
    /// column gets null.
    /// </summary>
    private static TabularColumn ToColumn(Metric metric, string header)
    {
        return new TabularColumn
               {
                   Id = metric.MetricId,
                   Header = header,
                   Unit = metric.Unit,
                   DataType = metric.DataType switch
                   {
                       DataTypes.Decimal or DataTypes.Integer => TabularDataType.Number,
                       DataTypes.DateTime => TabularDataType.DateTime,
                       _ => TabularDataType.Text
                   },
                   DecimalPlaces = metric.DataType == DataTypes.Decimal ? metric.DecimalPlaces : null
               };
    }

    private static TabularRow BuildRow(CompactMeasurement measurement, List<Metric> metaMetrics, List<Metric> dataMetrics, FormulaBundleContext? formulaContext, List<ReferenceTolerance> references, IReadOnlyDictionary<string, string> categoryDefaults)
    {
        // Null when colors are off, which sends every cell straight to the acceptance check.
        var evaluation = formulaContext?.EvaluateRow(measurement);

        // The Index cell prefers the stored Meta_Index value and falls back to measurement.Index.
        // The object? cast lets ?? join the two types.
        var cells = new List<TabularCell>
                    {
                        new TabularCell((object?)measurement.GetMetaFor("Meta_Index") ?? measurement.Index, null),
                        new TabularCell(measurement.Name, null)
                    };
        // A missing meta value falls back to the category default, and to null if there is none.
        // Meta cells are never colored.
        cells.AddRange(metaMetrics.Select(metric => new TabularCell((object?)measurement.GetMetaFor(metric.MetricId) ?? categoryDefaults.GetValueOrDefault(metric.MetricId), null)));

        foreach (var metric in dataMetrics)
        {
            var value = measurement.GetDataFor(metric.MetricId);
            cells.Add(new TabularCell(value, ResolveCellColor(metric.MetricId, value, formulaContext, evaluation, references)));
        }

        return new TabularRow
               {
                   Cells = cells
               };
    }

    #region Colors

    // Tier colors of the shared acceptance cascade, so the tables read the same as the rest of
    // the app's status coloring.
    private const string AcceptableColor = "#34c759";
    private const string WarningColor = "#ff9500";
    private const string ErrorColor = "#ff3b30";

    /// <summary>
    /// How strongly a status color fills a cell against its white paper.
    /// </summary>
    private const double FillColorStrength = 0.25;

    /// <summary>The value's color for a metric: a formula's own range or rule wins, otherwise the
    /// worst tolerance tier among all references.</summary>
    private static string? ResolveCellColor(string metricId, object? value, FormulaBundleContext? formulaContext, FormulaRowEvaluation? evaluation, List<ReferenceTolerance> references)
    {
        // Both formula paths need the context and the row's evaluation. Without them, only
        // reference tolerances can color the cell.
        if (formulaContext is not null && evaluation is not null)
        {
            if (FormulaMetrics.IsFormulaMetricId(metricId))
            {
                // If no formula column has this ID, or its color is null, the code falls through
                // to the row rules.
                var column = formulaContext.Set.Columns.FirstOrDefault(candidate => candidate.Column.MetricId == metricId);
                if (column is not null && evaluation.ResolveColor(column) is { } formulaColor)
                {
                    return TintOverWhite(formulaColor);
                }
            }

            // Row rules apply to any metric, including a formula metric whose column gave no
            // color.
            if (formulaContext.HasRowRules && formulaContext.ResolveRowColor(evaluation, metricId) is { } ruleColor)
            {
                return TintOverWhite(ruleColor);
            }
        }

        // This is the last resort: the worst tolerance tier across the references, or no color at
        // all.
        return ResolveAcceptanceColor(metricId, value, references) is { } color ? TintOverWhite(color) : null;
    }

    private static string? ResolveAcceptanceColor(string metricId, object? value, List<ReferenceTolerance> references)
    {
        // Null or non-numeric values get no color.
        var measured = Zalralix.Helpers.NumericConversion.ToNullableDouble(value);
        if (measured is not { } number)
        {
            return null;
        }

        // Level 0 means no reference had a target for this metric, and it maps to null.
        var level = 0;
        foreach (var reference in references)
        {
            if (reference.Values.GetValueOrDefault(metricId) is not { } target)
            {
                continue;
            }

            int tier;
            // Both bounds are inclusive. For example, with Value 10, WarningLower/Upper 1 and
            // ErrorLower/Upper 2, the value 11 is tier 1, 11.5 is tier 2 and 13 is tier 3.
            if (number >= target.Value - target.WarningLower && number <= target.Value + target.WarningUpper)
            {
                tier = 1;
            }
            else if (number >= target.Value - target.ErrorLower && number <= target.Value + target.ErrorUpper)
            {
                tier = 2;
            }
            else
            {
                tier = 3;
            }

            // The worst tier wins. If one reference gives tier 1 and another gives tier 3, the
            // cell is ErrorColor.
            if (tier > level)
            {
                level = tier;
            }
        }

        return level switch
        {
            1 => AcceptableColor,
            2 => WarningColor,
            3 => ErrorColor,
            _ => null
        };
    }

    /// <summary>Lightens a hex color toward white by <see cref="FillColorStrength"/>, the fill
    /// every export encoding paints behind a value.</summary>
    internal static string TintOverWhite(string hexColor)
    {
        // Each channel moves from white toward its own value by FillColorStrength. With 0.25,
        // channel 0 becomes 191 and 255 stays 255.
        static int Mix(int channel) => (int)Math.Round(255 + ((channel - 255) * FillColorStrength));

        // Anything other than the exact #rrggbb form, such as "#f00", is returned unchanged.
        if (hexColor is not { Length: 7 } || hexColor[0] != '#' || !int.TryParse(hexColor[1..], NumberStyles.HexNumber, null, out var packed))
        {
            return hexColor;
        }

        var r = Mix(packed >> 16 & 0xFF);
        var g = Mix(packed >> 8 & 0xFF);
        var b = Mix(packed & 0xFF);
        // Example: ErrorColor #ff3b30 gives r=255, g=255+(59-255)*0.25=206 and
        // b=round(203.25)=203, so the output is "#ffcecb" in lowercase hex.
        return $"#{r:x2}{g:x2}{b:x2}";
    }

    #endregion
}
