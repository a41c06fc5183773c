namespace Zalralix.Helpers;

using CorUI.Services;
using CorUI.Services.Alert;
using Microsoft.Extensions.Localization;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using TextCopy;

/// <summary>Saving one or more curves' points as CSV: to a file chosen with the picker where one is available, and to the clipboard on a machine without one. A write that fails is reported rather than passed over.</summary>
public static class CurveCsvExport
{
    public static async Task Save(IFilePickerService filePicker, IAlertService alerts, IStringLocalizer localizer,
        string title, string fileName, string csv, Func<string, Task> copy = null)
    {
        // Without a picker the CSV goes to the clipboard; copy replaces the clipboard call, and
        // the user is told where the text went.
        if (!filePicker.CanSaveFile)
        {
            await (copy ?? (text => ClipboardService.SetTextAsync(text)))(csv);
            await alerts.ShowMessage(title, localizer["The curves were copied to the clipboard as CSV."]);
            return;
        }

        var path = await filePicker.SaveFileAsync(new FileSaveOptions
        {
            Title = title,
            DefaultFileName = fileName,
            Filter = "CSV|*.csv"
        });

        // Null means the user cancelled the dialog, so nothing is written and nothing is reported.
        if (path is null)
        {
            return;
        }

        try
        {
            // A byte order mark is written first, so spreadsheet programs read the file as UTF-8.
            await File.WriteAllTextAsync(path, csv, new UTF8Encoding(true));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            await alerts.ShowError(title, exception.Message);
        }
    }
}
