/*
 * Lists the job export formats and writes a job to a file in one of them. Each export first builds
 * a model from the job. The PDF format renders that model as HTML through the optional engine.
 * Other formats are looked up among the built-in exporters and, when licensed, the exporters of
 * loaded porters. The exporter's output is buffered in memory and then written through a temporary
 * file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Localization;
using Zalralix.Porters;
using Zalralix.Services.Porters;
using Jalsavo.DataVault.Entities.Business.Jobs;
using Jalsavo.Vault.PdfReporting.Rendering;

namespace Zalralix.Services.Jobs;

/// <summary>One first-party or scripted output format the dialog can offer.</summary>
public sealed record JobExportFormat(string Id, string Title, string Extension,
                string Icon, string Source);

/// <summary>The written destination and any porter-reported warnings.</summary>
public sealed record JobExportResult(string Path, IReadOnlyList<string> Warnings);

/// <summary>
/// Builder plus mode-specific writer. Porter discovery is loaded once by
/// PorterProjectService; first-party writers are built in.
/// </summary>
public sealed class JobExportService : IJobExportService
{
    /// <summary>
    /// This order sets the order of the built-in entries in GetFormats, and built-ins are searched
    /// before porter exporters.
    /// </summary>
    private static readonly PorterJobExporter[] BuiltIn =
    {
        new CsvReadingsJobExporter(),
        new CsvSummaryJobExporter(),
        new JsonJobExporter()
    };

    private readonly JobExportBuilder _builder;
    private readonly PorterProjectService _porters;
    private readonly IStringLocalizer<Zalralix.Global> _localizer;
    private readonly IHtmlToPdfEngine _pdfEngine;

    /// <summary>
    /// A null PDF engine is allowed; it hides the PDF format from GetFormats and makes a PDF Export
    /// throw.
    /// </summary>
    public JobExportService(JobExportBuilder builder, PorterProjectService porters,
                IStringLocalizer<Zalralix.Global> localizer,
                IHtmlToPdfEngine pdfEngine = null)
    {
        _builder = builder;
        _porters = porters;
        _localizer = localizer;
        _pdfEngine = pdfEngine;
    }

    public async Task<IReadOnlyList<JobExportFormat>> GetFormats()
    {
        await EnsurePorters();
        var formats = new List<JobExportFormat>();
        // PDF comes first only when an engine was supplied; porter entries, unlike these, carry
        // their registration title as Source.
        if (_pdfEngine is not null)
            formats.Add(new("zalralix.job.pdf", _localizer["PDF report"], ".pdf", "file-text", null));
        formats.AddRange(BuiltIn.Select(exporter => new JobExportFormat(
                exporter.Id, _localizer[exporter.DisplayName], exporter.FileExtension,
                exporter.FileExtension == ".json" ? "braces" : "sheet", null)));
        formats.AddRange(PorterExporters().Select(exporter => new JobExportFormat(
                exporter.Id, exporter.DisplayName, exporter.FileExtension,
                "plug-zap", exporter.Registration?.Title)));
        return formats;
    }

    /// <summary>
    /// Uses CurrentUICulture, as the PDF path does, so this HTML matches the rendered report.
    /// </summary>
    public async Task<string> BuildReportHtml(Job job, CancellationToken cancellationToken = default)
    {
        var model = await _builder.Build(job, cancellationToken);
        return new JobReportHtml(_localizer).Build(model, CultureInfo.CurrentUICulture, null);
    }

    public async Task<JobExportResult> Export(Job job, string formatId, string path, CancellationToken cancellationToken = default)
    {
        var model = await _builder.Build(job, cancellationToken);
        var culture = CultureInfo.CurrentCulture;
        var parent = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
        if (formatId == "zalralix.job.pdf")
        {
            if (_pdfEngine is null)
                throw new InvalidOperationException(_localizer["PDF export is not available here."]);
                var html = new JobReportHtml(_localizer).Build(model, CultureInfo.CurrentUICulture, null);
                var pdf = await _pdfEngine.RenderAsync(new HtmlToPdfRequest
                {
                        Html = html, Format = "A4",
                        MarginTopMm = 12, MarginBottomMm = 14,
                        MarginLeftMm = 12, MarginRightMm = 12,
                        Footer = new PdfHeaderFooterLine(model.Name, string.Empty,
                                "{page} / {pages}", "#97a1ae")
                }, cancellationToken);
                await WriteAtomically(path, pdf, cancellationToken);
                return new JobExportResult(path, Array.Empty<string>());
        }
        await EnsurePorters();
        // Built-ins are checked first, so a porter exporter reusing a built-in Id is never chosen.
        var exporter = BuiltIn.Concat(PorterExporters()).FirstOrDefault(candidate => candidate.Id == formatId)
                ?? throw new InvalidOperationException(_localizer["The export format '{0}' is not available.", formatId]);
        // The exporter writes into memory, so the target file is left untouched if it throws.
        using var stream = new MemoryStream();
        var context = new PorterExportContext(stream, cancellationToken) { Culture = culture };
        // The token given to Task.Run only stops the work from starting; the exporter sees
        // cancellation through the context.
        await Task.Run(() => exporter.Export(model, context), cancellationToken);
        await WriteAtomically(path, stream.ToArray(), cancellationToken);
        return new JobExportResult(path, context.Warnings);
    }

    public string SuggestFileName(Job job, string formatId)
    {
        // Unknown Ids fall back to .pdf, and porter exporters are found only if porters were
        // already initialized, since this method does not call EnsurePorters.
        var extension = formatId == "zalralix.job.pdf" ? ".pdf"
                : BuiltIn.Concat(PorterExporters()).FirstOrDefault(exporter => exporter.Id == formatId)?.FileExtension ?? ".pdf";
        // Each invalid file-name character becomes an underscore, so a job named 'a/b' yields
        // 'a_b'; a name left blank becomes 'job'.
        var name = string.Concat(job.Name.Select(character =>
                    Path.GetInvalidFileNameChars().Contains(character) ? '_' : character)).Trim();
        if (string.IsNullOrWhiteSpace(name)) name = "job";
        // Only the CSV summary format gets the localized '{0} summary' wrapping, giving e.g. 'a_b
        // summary' before the extension.
        if (formatId == "zalralix.job.csv-summary") name = _localizer["{0} summary", name];
        return name + extension;
    }

    private async Task EnsurePorters()
    {
        if (!_porters.Initialized) await _porters.Initialize();
    }

    /// <summary>
    /// Porter exporters count only under a license and only from porters whose load succeeded;
    /// otherwise the sequence is empty.
    /// </summary>
    private IEnumerable<PorterJobExporter> PorterExporters()
        => _porters.IsLicensed
                ? _porters.Porters.Where(porter => porter.Succeeded).SelectMany(porter => porter.Exporters)
                : Array.Empty<PorterJobExporter>();

    private static async Task WriteAtomically(string path, byte[] data, CancellationToken cancellationToken)
    {
        // For 'out/report.pdf' the bytes first land in 'out/report.pdf.tmp' and are then moved
        // over the target with overwrite, so an existing file is replaced only after all bytes are
        // written.
        var temporary = path + ".tmp";
        await File.WriteAllBytesAsync(temporary, data, cancellationToken);
        File.Move(temporary, path, true);
    }
}
