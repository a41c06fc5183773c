/*
 * Drives an export dialog that turns a measurement bundle, optionally narrowed to chosen
 * measurement identifiers, into a PDF, Excel or CSV file. OnInitializedAsync loads hidden column
 * ids, the bundle, its filtered measurements, the exportable PDF content and the template list,
 * then applies the "default" template to seed the metric and graphic selection sets. The toggle
 * and select-all handlers and template switches then edit those two sets. OnExport reads them
 * together with the format settings and hands off to ExportPdf or ExportTabular. Each export asks
 * for a path, builds a report, writes it while reporting progress through UpdateProgress, closes
 * the dialog and shows a confirmation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CorUI;
using CorUI.Controls;
using System.Threading;
using System.Threading.Tasks;
using CorUI.Services;
using CorUI.Services.Alert;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Zalralix.Pages;
using Zalralix.Services;
using Zalralix.Services.PdfExport;
using Zalralix.Services.TabularExport;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.Vault.PdfReporting.Model;
using Jalsavo.Vault.PdfReporting.Rendering;
using Jalsavo.Vault.PdfReporting.Templates;
using Jalsavo.Vault.TabularExport;
using IOFile = System.IO.File;

namespace Zalralix.Components.Export
{
    public partial class ExportDialog
    {
        /// <summary>Format offering order; PDF first.</summary>
        private static readonly ExportFormat[] Formats =
        [
            ExportFormat.Pdf,
            ExportFormat.Excel,
            ExportFormat.Csv
        ];

        /// <summary>Image-DPI options shown by the selector; <c>0</c> embeds images at their original resolution.</summary>
        private static readonly int[] ImageDpiOptions = [96, 150, 300, 600, 0];

        /// <summary>Time/date-format options shown by the selectors.</summary>
        private static readonly TabularTimeFormat[] TimeFormats =
        [
            TabularTimeFormat.Iso8601Local,
            TabularTimeFormat.Iso8601Utc
        ];

        /// <summary>Decimal-separator options shown by the CSV selector.</summary>
        private static readonly CsvDecimalSeparator[] DecimalSeparators =
        [
            CsvDecimalSeparator.Dot,
            CsvDecimalSeparator.Comma
        ];

        /// <summary>Cell-separator options shown by the CSV selector.</summary>
        private static readonly CsvDelimiter[] Delimiters =
        [
            CsvDelimiter.Semicolon,
            CsvDelimiter.Comma,
            CsvDelimiter.Tab
        ];

        /// <summary>Text-encoding options shown by the CSV selector.</summary>
        private static readonly CsvFileEncoding[] Encodings =
        [
            CsvFileEncoding.Utf8Bom,
            CsvFileEncoding.Utf8
        ];

        /// <summary>
        /// Passed with the null-forgiving operator to GetMeasurementBundle, so the caller is
        /// expected to set it before the dialog initializes.
        /// </summary>
        [Parameter] public string? BundleId { get; set; }

        /// <summary>Optional subset of the bundle's measurements (identifiers); <c>null</c> exports all.</summary>
        [Parameter] public IReadOnlyList<string>? MeasurementIds { get; set; }

        [Inject] private IMeasurementService MeasurementService { get; set; } = null!;
        [Inject] private IPdfExportService PdfExportService { get; set; } = null!;
        [Inject] private ITabularExportService TabularExportService { get; set; } = null!;
        /// <summary>
        /// The concrete exporters are used only in ExportTabular, where they write the built report
        /// into the opened file stream.
        /// </summary>
        [Inject] private CsvTabularExporter CsvExporter { get; set; } = null!;
        [Inject] private ExcelTabularExporter ExcelExporter { get; set; } = null!;
        [Inject] private PdfTemplateStore TemplateStore { get; set; } = null!;
        [Inject] private PdfReportRenderer Renderer { get; set; } = null!;
        [Inject] private IFilePickerService FilePicker { get; set; } = null!;
        [Inject] private IAlertService AlertService { get; set; } = null!;
        [Inject] private IStringLocalizer<Global> L { get; set; } = null!;
        [Inject] private ITableConfigurationService TableConfigurationService { get; set; } = null!;

        /// <summary>
        /// Starts empty and is replaced by the localized "Export" text in OnInitializedAsync.
        /// </summary>
        public override string Title { get; set; } = "";
        public override int Width { get; set; } = 640;
        public override int Height { get; set; } = 760;

        /// <summary>
        /// Stays true until OnInitializedAsync finishes; the finally block clears it on success, on
        /// an early return and on failure.
        /// </summary>
        private bool _loading = true;
        /// <summary>
        /// Set only after a save path is chosen, and cleared in the finally block of OnExport.
        /// </summary>
        private bool _exporting;
        /// <summary>
        /// Ranges from 0 to 1. PDF export maps building to 0–0.5 and rendering to 0.5–1, while
        /// tabular export maps building to 0–0.8 and then jumps to 1 after writing.
        /// </summary>
        private double _progress;
        private string _progressLabel = "";
        private ExportFormat _format = ExportFormat.Pdf;
        private MeasurementBundle? _bundle;
        private List<CompactMeasurement> _measurements = [];
        private PdfExportContent? _content;
        private List<PdfTemplateInfo> _templates = [];
        /// <summary>
        /// SaveSelectionToTemplate refuses to overwrite the template with this id.
        /// </summary>
        private string _selectedTemplateId = "default";
        private PdfTemplatePackage? _templatePackage;

        /// <summary>
        /// Read by CanExport and the export selections, and written by the toggles, the select-all
        /// handlers and ApplyTemplate.
        /// </summary>
        private readonly HashSet<string> _selectedMetricIds = [];
        private readonly HashSet<string> _selectedGraphicKeys = [];
        /// <summary>
        /// Excluded from the metric selection only when the applied template has no content preset.
        /// </summary>
        private HashSet<string> _hiddenColumnIds = [];

        // PDF export settings
        private int _imageDpi = 300;
        private int _jpegQuality = 80;

        // Tabular export settings
        private bool _includeMetaColumns = true;
        private bool _applyColors = true;
        private TabularTimeFormat _timeFormat = TabularTimeFormat.Iso8601Local;
        /// <summary>
        /// These have no initializer because OnInitializedAsync fills them from the culture's CSV
        /// defaults.
        /// </summary>
        private CsvDelimiter _csvDelimiter;
        private CsvDecimalSeparator _csvDecimalSeparator;
        private CsvFileEncoding _csvEncoding = CsvFileEncoding.Utf8Bom;

        /// <summary>
        /// A new source is created for each export once a path is chosen; OnCancel cancels it, and
        /// Dispose cancels and disposes it.
        /// </summary>
        private CancellationTokenSource? _cancellation;

        /// <summary>
        /// Any value other than Excel or Csv falls through to "PDF".
        /// </summary>
        private static string FormatLabel(ExportFormat format) => format switch
        {
            ExportFormat.Excel => "Excel (.xlsx)",
            ExportFormat.Csv => "CSV",
            _ => "PDF"
        };

        /// <summary>
        /// 0 means original resolution and shows the localized "Original" label; for example, 150
        /// becomes "150 dpi".
        /// </summary>
        private string DpiLabel(int dpi) => dpi == 0 ? L["Original"] : $"{dpi} dpi";

        private string TimeFormatLabel(TabularTimeFormat format) => format == TabularTimeFormat.Iso8601Local ? L["Local time"] : "UTC";

        private string DecimalSeparatorLabel(CsvDecimalSeparator separator) =>
            separator == CsvDecimalSeparator.Comma ? L["Comma (,)"] : L["Dot (.)"];

        /// <summary>
        /// Semicolon is the fallback arm, so it also covers any value not listed.
        /// </summary>
        private string DelimiterLabel(CsvDelimiter delimiter) => delimiter switch
        {
            CsvDelimiter.Tab => L["Tab"],
            CsvDelimiter.Comma => L["Comma (,)"],
            _ => L["Semicolon (;)"]
        };

        private static string EncodingLabel(CsvFileEncoding encoding) => encoding == CsvFileEncoding.Utf8Bom
            ? "UTF-8 (BOM)"
            : "UTF-8";

        /// <summary>
        /// Falls back to the id itself when no listed template matches it, and to "" when the id is
        /// null.
        /// </summary>
        private string TemplateName(string templateId) =>
            _templates.FirstOrDefault(template => template.Id == templateId)?.Name ?? templateId ?? "";

        /// <summary>
        /// PDF accepts a selection of only graphics, but Excel and CSV need at least one metric.
        /// For example, with only a chart selected this is true for PDF and false after switching
        /// to CSV.
        /// </summary>
        private bool CanExport => _measurements.Count > 0 &&
                                  (_format == ExportFormat.Pdf
                                      ? _selectedMetricIds.Count > 0 || _selectedGraphicKeys.Count > 0
                                      : _selectedMetricIds.Count > 0);

        protected override async Task OnInitializedAsync()
        {
            Title = L["Export"];
            // This runs before the try block, so the CSV defaults are set even when loading fails.
            var csvDefaults = CsvExportOptions.CultureDefaults(Zalralix.Helpers.RegionalFormat.Culture);
            _csvDelimiter = csvDefaults.Delimiter;
            _csvDecimalSeparator = csvDefaults.DecimalSeparator;
            try
            {
                _hiddenColumnIds = [.. await TableConfigurationService.GetHiddenColumnIds()];
                _bundle = await MeasurementService.GetMeasurementBundle(BundleId!);
                // Leaves _measurements empty and _content null, so CanExport stays false; the
                // finally block still clears _loading.
                if (_bundle == null)
                {
                    return;
                }

                _measurements = [];
                // The int.MaxValue limit reads every measurement. When a subset is given,
                // measurements with a null identifier or one not in the list are dropped.
                await foreach (var measurement in MeasurementService.GetSortedMeasurements(_bundle, null, limit: int.MaxValue))
                {
                    if (MeasurementIds == null || (measurement.Identifier != null && MeasurementIds.Contains(measurement.Identifier)))
                    {
                        _measurements.Add(measurement);
                    }
                }

                // The content is computed from the filtered list, so the offered metrics and
                // graphics reflect only the chosen measurements.
                _content = await PdfExportService.GetAvailableContentAsync(_bundle, _measurements);
                _templates = [.. await TemplateStore.ListAsync()];
                // This must follow loading _content, because ApplyTemplate intersects the template
                // preset with that content.
                await ApplyTemplate(_selectedTemplateId);
            }
            catch (Exception ex)
            {
                // Whatever was loaded before the failure stays in place, and the dialog remains
                // open.
                await AlertService.ShowError(L["Error"], ex.Message);
            }
            finally
            {
                _loading = false;
            }
        }

        /// <summary>
        /// Loads the template package and rebuilds both selection sets from it. The selected id and
        /// package are updated even when no content is available.
        /// </summary>
        private async Task ApplyTemplate(string templateId)
        {
            _selectedTemplateId = templateId;
            _templatePackage = await TemplateStore.LoadAsync(templateId);

            var preset = _templatePackage.Template.DefaultContent;
            _selectedMetricIds.Clear();
            _selectedGraphicKeys.Clear();

            // Without content both sets stay empty, which keeps CanExport false.
            if (_content == null)
            {
                return;
            }

            if (preset == null)
            {
                // Without a preset, every offered metric except the hidden columns is selected,
                // along with every graphic.
                _selectedMetricIds.UnionWith(
                    _content.Metrics.Select(m => m.MetricId)
                        .Where(id => !_hiddenColumnIds.Contains(id)));
                _selectedGraphicKeys.UnionWith(_content.Graphics.Select(g => g.Key));
            }
            else
            {
                // With a preset, only preset ids that exist in the current content are kept, and
                // hidden columns are ignored. For example, preset metrics [a, b] against content
                // [b, c] give {b}.
                _selectedMetricIds.UnionWith(preset.MetricIds.Where(
                    id => _content.Metrics.Any(m => m.MetricId == id)));
                // Chart and image keys are merged into one set here; SaveSelectionToTemplate
                // splits them again by the "image:" prefix.
                _selectedGraphicKeys.UnionWith(preset.ChartKeys.Concat(preset.ImageKeys).Where(
                    key => _content.Graphics.Any(g => g.Key == key)));
            }
        }

        /// <summary>
        /// A null id from the selector falls back to the "default" template.
        /// </summary>
        private async Task OnTemplateSelected(string templateId) => await ApplyTemplate(templateId ?? "default");

        private void ToggleMetric(string metricId, bool selected)
        {
            if (selected)
            {
                _selectedMetricIds.Add(metricId);
            }
            else
            {
                _selectedMetricIds.Remove(metricId);
            }
        }

        private void ToggleGraphic(string key, bool selected)
        {
            if (selected)
            {
                _selectedGraphicKeys.Add(key);
            }
            else
            {
                _selectedGraphicKeys.Remove(key);
            }
        }

        /// <summary>
        /// Selecting all includes hidden columns, unlike the template-less default in
        /// ApplyTemplate.
        /// </summary>
        private void SetAllMetrics(bool selected)
        {
            _selectedMetricIds.Clear();
            if (selected && _content != null)
            {
                _selectedMetricIds.UnionWith(_content.Metrics.Select(m => m.MetricId));
            }
        }

        private void SetAllGraphics(bool selected)
        {
            _selectedGraphicKeys.Clear();
            if (selected && _content != null)
            {
                _selectedGraphicKeys.UnionWith(_content.Graphics.Select(g => g.Key));
            }
        }

        /// <summary>
        /// Stores the current selection as the template's default content. It does nothing for the
        /// "default" template or when no package is loaded.
        /// </summary>
        private async Task SaveSelectionToTemplate()
        {
            if (_templatePackage == null || _selectedTemplateId == "default")
            {
                return;
            }

            var preset = new PdfContentPreset
            {
                MetricIds = [.. _selectedMetricIds],
                ChartKeys = _selectedGraphicKeys.Where(k => !k.StartsWith("image:", StringComparison.Ordinal)).ToList(),
                ImageKeys = _selectedGraphicKeys.Where(k => k.StartsWith("image:", StringComparison.Ordinal)).ToList()
            };

            try
            {
                // The with-expressions build new records. The field is replaced before SaveAsync,
                // so the in-memory package keeps the new preset even if saving throws.
                _templatePackage = _templatePackage with { Template = _templatePackage.Template with { DefaultContent = preset } };
                await TemplateStore.SaveAsync(_templatePackage);
                await AlertService.ShowMessage(L["Export PDF"], L["Selection saved as template default."]);
            }
            catch (Exception ex)
            {
                await AlertService.ShowError(L["Error"], ex.Message);
            }
        }

        private static async Task OpenTemplateEditor() => await CorWindow.Open<PdfTemplates>();

        private async Task OnExport()
        {
            // Checking CanExport again here keeps an export from starting with an empty selection.
            if (_bundle == null || !CanExport)
            {
                return;
            }

            try
            {
                switch (_format)
                {
                    case ExportFormat.Pdf:
                        await ExportPdf();
                        break;

                    case ExportFormat.Excel:
                        await ExportTabular(ExportFormat.Excel);
                        break;

                    case ExportFormat.Csv:
                        await ExportTabular(ExportFormat.Csv);
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                // user cancelled
            }
            catch (Exception ex)
            {
                await AlertService.ShowError(L["Error"], ex.Message);
            }
            finally
            {
                // This also runs when the file dialog is dismissed, which leaves _exporting false.
                _exporting = false;
            }
        }

        private async Task ExportPdf()
        {
            if (_bundle == null || _templatePackage == null)
            {
                return;
            }

            var path = await FilePicker.SaveFileAsync(new FileSaveOptions
            {
                Title = L["Export PDF"],
                DefaultFileName = _bundle.Name + ".pdf",
                Filter = "PDF|*.pdf"
            });

            // A dismissed save dialog returns before any export state is touched.
            if (path == null)
            {
                return;
            }

            _exporting = true;
            _progress = 0;
            _cancellation = new CancellationTokenSource();

            var selection = new PdfExportSelection
            {
                MetricIds = _selectedMetricIds,
                GraphicKeys = _selectedGraphicKeys,
                MaxImageDpi = _imageDpi > 0 ? _imageDpi : null,
                JpegQuality = _jpegQuality
            };

            _progressLabel = L["Collecting measurement data..."];
            // Build progress fills the first half of the bar, so p = 0.4 shows 0.2.
            var buildProgress = new Progress<double>(p => UpdateProgress(p * 0.5));
            var report = await PdfExportService.BuildReportAsync(_bundle, _measurements, selection, _templatePackage.Template.Page, buildProgress, _cancellation.Token);

            _progressLabel = L["Rendering PDF..."];
            var renderProgress = new Progress<double>(p => UpdateProgress(0.5 + p * 0.5));
            // Rendering runs through Task.Run and reports 0.5 + p * 0.5; for example, p = 0.5
            // gives 0.75.
            await Task.Run(() => Renderer.RenderToFileAsync(report, _templatePackage, path, renderProgress, _cancellation.Token));

            // The dialog closes before the success message appears.
            await Close();
            await AlertService.ShowMessage(L["Export PDF"], L["PDF exported successfully to \"{0}\".", path]);
        }

        private async Task ExportTabular(ExportFormat format)
        {
            if (_bundle == null)
            {
                return;
            }

            // The tuple picks the dialog title, the file filter and the default extension together
            // from the format.
            var (title, filter, extension) = format == ExportFormat.Excel
                ? (L["Export Excel"], "Excel|*.xlsx", "xlsx")
                : (L["Export CSV"], "CSV|*.csv", "csv");

            var path = await FilePicker.SaveFileAsync(new FileSaveOptions
            {
                Title = title,
                DefaultFileName = _bundle.Name + "." + extension,
                Filter = filter
            });

            if (path == null)
            {
                return;
            }

            _exporting = true;
            _progress = 0;
            _cancellation = new CancellationTokenSource();
            var selection = new TabularExportSelection
            {
                MetricIds = _selectedMetricIds,
                IncludeMetaColumns = _includeMetaColumns,
                ApplyColors = format == ExportFormat.Excel && _applyColors
            };

            _progressLabel = L["Collecting measurement data..."];
            // Building fills 0–0.8; writing the file reports nothing until UpdateProgress(1)
            // afterwards.
            var buildProgress = new Progress<double>(p => UpdateProgress(p * 0.8));
            var report = await Task.Run(() =>
                TabularExportService.BuildReportAsync(_bundle, _measurements, selection, buildProgress, _cancellation.Token));

            _progressLabel = L["Writing file..."];
            // File.Create creates or truncates the file, and await using flushes and closes the
            // stream before the dialog closes.
            await using (var stream = IOFile.Create(path))
            {
                if (format == ExportFormat.Excel)
                {
                    var options = new ExcelExportOptions { TimeFormat = _timeFormat, ApplyCellColors = _applyColors };
                    await ExcelExporter.ExportAsync(report, stream, options, _cancellation.Token);
                }
                else
                {
                    var options = new CsvExportOptions
                    {
                        Delimiter = _csvDelimiter,
                        DecimalSeparator = _csvDecimalSeparator,
                        TimeFormat = _timeFormat,
                        Encoding = _csvEncoding
                    };
                    await CsvExporter.ExportAsync(report, stream, options, _cancellation.Token);
                }
            }
            UpdateProgress(1);

            await Close();
            await AlertService.ShowMessage(title, L["File exported successfully to \"{0}\".", path]);
        }

        /// <summary>
        /// Progress callbacks can arrive off the UI context, so InvokeAsync sets the value and
        /// re-renders on the component's dispatcher. The returned task is not awaited.
        /// </summary>
        private void UpdateProgress(double value)
        {
            InvokeAsync(() =>
            {
                _progress = value;
                StateHasChanged();
            });
        }

        /// <summary>
        /// Any running export is cancelled before the dialog closes, so its pending steps throw
        /// OperationCanceledException.
        /// </summary>
        private async Task OnCancel()
        {
            _cancellation?.Cancel();
            await Close();
        }

        /// <summary>
        /// Cancels any export still running and releases its token source.
        /// </summary>
        public void Dispose()
        {
            _cancellation?.Cancel();
            _cancellation?.Dispose();
        }
    }
}
