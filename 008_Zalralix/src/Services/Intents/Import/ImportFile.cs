/*
 * Imports a measurement file or dataset folder into the open database and then opens what it
 * produced. CheckAsync accepts any existing folder at once, but for a file it asks the measurement
 * service whether the file name can be imported. RunAsync handles a folder that DescribeImport
 * does not classify as a single dataset by handing it to the Open dialog and opening each table
 * the dialog returns. Everything else goes through ImportPath while a progress window is shown.
 * The resulting id is written to the context output as "bundleId", and that table is opened only
 * if the open database holds it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Zalralix.Services.Intents;

namespace Zalralix.Services.Intents.Import;

/// <summary>
/// Imports a measurement file and opens the resulting table.
/// </summary>
[Intent("import_file", "Import a file", Access = IntentAccess.Write, History = IntentHistory.None)]
[Description("Imports a measurement file (.raa, .rae, .csv, .cxf, .res, .qrj, .x3p, .hdr for an ENVI hyperspectral image, .aix for an AIX multispectral image, a Specim manifest.xml, or a format of an installed porter) into the open database and opens the new table.")]
public sealed record ImportFile(
    [property: Description("Full path of the file, or of a dataset folder, to import.")] string Path,
    [property: Description("Optional table (bundle) id to import into instead of a new table.")] string BundleId = null) : IIntent;

public sealed class ImportFileHandler : IntentHandler<ImportFile>
{
    private readonly IMeasurementService measurements;

    public ImportFileHandler(IMeasurementService measurements)
    {
        this.measurements = measurements;
    }

    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(ImportFile intent, IntentContext context)
    {
        // A folder passes without any format check, and RunAsync decides how it is imported.
        if (!string.IsNullOrWhiteSpace(intent.Path) && System.IO.Directory.Exists(intent.Path))
        {
            return [Prerequisite.Met("folder")];
        }

        // This test must come after the folder test, because File.Exists is false for a directory.
        // A blank or whitespace path also lands here and is reported as a missing file.
        if (string.IsNullOrWhiteSpace(intent.Path) || !System.IO.File.Exists(intent.Path))
        {
            return [Prerequisite.Unmet("file", $"The file '{intent.Path}' does not exist.")];
        }

        // Only the file name, with its extension, is passed to CanImport. The rejection message
        // names just the extension, so "C:\data\scan.xyz" is reported as '.xyz'.
        return await measurements.CanImport(System.IO.Path.GetFileName(intent.Path))
            ? [Prerequisite.Met("file")]
            : [Prerequisite.Unmet("format", $"Zalralix cannot import '{System.IO.Path.GetExtension(intent.Path)}' files.")];
    }

    protected override async Task RunAsync(ImportFile intent, IntentContext context)
    {
        // A folder that is not a single dataset goes through the Open dialog, which opens the tables it imports.
        if (System.IO.Directory.Exists(intent.Path) && (await measurements.DescribeImport(intent.Path, context.CancellationToken)).Kind
            != Zalralix.Services.Open.ImportItemKind.Dataset)
        {
            context.Step($"open dialog with {intent.Path}");
            var result = await Zalralix.Components.Open.OpenDialog.Show(
                new Zalralix.Components.Open.OpenDialogRequest
                {
                    Preselected = [intent.Path],
                    TargetBundleId = intent.BundleId,
                });

            foreach (var table in result.Tables)
            {
                await measurements.OpenMeasurement(table.BundleId, table.Name);
            }

            // An empty string, not null, is written when the dialog returns no tables.
            context.Output["bundleId"] = result.Tables.FirstOrDefault()?.BundleId ?? "";
            return;
        }

        // Trimming a trailing separator keeps a folder path from giving an empty name:
        // "D:\runs\batch1\" yields "batch1".
        var title = System.IO.Path.GetFileName(System.IO.Path.TrimEndingDirectorySeparator(intent.Path));

        // The progress window, for as long as the import runs.
        Zalralix.Pages.Importing.NextFileName = title;
        var progress = await CorUI.CorWindow.Open<Zalralix.Pages.Importing>();

        string bundleId;
        try
        {
            context.Step($"import {title}");
            // The second argument is null and the callback ignores every report. When
            // intent.BundleId is set, it is passed as the table to import into.
            bundleId = await measurements.ImportPath(
                intent.Path,
                null,
                context.CancellationToken,
                _ => {},
                intent.BundleId);
        }
        finally
        {
            // The finally block closes the progress window whether the import returns, throws or
            // is cancelled.
            await progress.Close();
        }

        if (string.IsNullOrEmpty(bundleId))
        {
            // A null or empty id means nothing was imported. This is raised only after the window
            // has closed.
            throw new InvalidOperationException($"'{title}' contained no measurements.");
        }
        // The id is written before the database check, so the caller receives it even when the
        // table is not opened.
        context.Output["bundleId"] = bundleId;

        // Only a table that landed in the open database gets opened.
        if (await measurements.GetMeasurementBundle(bundleId) is null)
        {
            context.Step($"table {bundleId} is not in the open database; not opened");
            return;
        }

        context.Step($"open table {bundleId}");
        // The table is opened under the file or folder name computed earlier.
        await measurements.OpenMeasurement(bundleId, title);
    }
}
