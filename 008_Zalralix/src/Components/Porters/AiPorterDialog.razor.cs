using CorUI;
using CorUI.Services.Alert;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Zalralix.Porters;
using Zalralix.Services.Ai.Providers;
using Zalralix.Services.Porters;
using System.IO;

namespace Zalralix.Components.Porters;

/// <summary>
/// Creates a porter for a file no importer reads: the AI writes one, it is run on the file, the
/// result is the porter's output, and the request is corrected from that until the file is read. A
/// porter that is accepted is saved as a porter project the user and the IDE can edit.
/// </summary>
public partial class AiPorterDialog : CorDialog, IDisposable
{
    /// <summary>The most rows of the read file shown in the dialog, and columns per row.</summary>
    private const int MaxPreviewRows = 5;
    private const int MaxPreviewColumns = 8;

    /// <summary>The completion to resolve with the saved porter folder; the caller awaits it.</summary>
    [Parameter] public TaskCompletionSource<string?>? Completion { get; set; }

    /// <summary>The full path of the file whose layout no importer reads.</summary>
    [Parameter] public string FilePath { get; set; } = "";

    public override string Title { get; set; } = "Create a porter with AI";
    public override int Width { get; set; } = 760;
    public override int Height { get; set; } = 720;

    [Inject] IChatClientFactory Ai { get; set; } = null!;
    [Inject] PorterProjectService Porters { get; set; } = null!;
    [Inject] IAlertService AlertService { get; set; } = null!;
    [Inject] IStringLocalizer<Global> L { get; set; } = null!;

    private string FileName => Path.GetFileName(FilePath);

    /// <summary>The folder where the saved AI porters are kept.</summary>
    public static string SaveRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Zalralix Porters");

    private string _description = "";
    private bool _running;
    private string? _status;
    private string? _error;
    private AiPorterResult? _result;
    private CancellationTokenSource? _cancellation;

    /// <summary>The value of one row under a metric's column as the dialog shows it.</summary>
    private static string PreviewValue(PorterMeasurement row, string metricId)
    {
        // A metric without a value in this row shows as an empty cell.
        object? value = row.Values.FirstOrDefault(value => value.MetricId == metricId)?.Value;
        return value switch
        {
            null => "",
            double number => number.ToString("G6", System.Globalization.CultureInfo.CurrentCulture),
            IReadOnlyList<double> series => $"[{series.Count}]",
            PorterFileValue file => file.FileName,
            IFormattable formattable => formattable.ToString(null, System.Globalization.CultureInfo.CurrentCulture),
            _ => value.ToString() ?? "",
        };
    }

    /// <summary>Runs the code generation and the test on the open file.</summary>
    private async Task Generate()
    {
        _running = true;
        _error = null;
        _cancellation = new CancellationTokenSource();
        // The earlier result is kept until the new one exists, so a failed or cancelled retry
        // leaves the last porter and its draft in place.
        AiPorterResult? previous = _result;
        try
        {
            byte[] bytes = await File.ReadAllBytesAsync(FilePath, _cancellation.Token);
            // The test may read files in the open file's folder.
            string? directory = Path.GetDirectoryName(FilePath);
            Func<string, byte[]?>? companions = directory is null ? null : relative =>
            {
                string path = Path.GetFullPath(Path.Combine(directory, relative));
                string root = Path.GetFullPath(directory);
                if (!Path.EndsInDirectorySeparator(root))
                    root += Path.DirectorySeparatorChar;
                // Only paths inside the open file's folder are read, so a relative name like
                // "../x" yields null. The separator is appended to the root so that a sibling such
                // as "data2" does not pass as inside "data".
                return path.StartsWith(root, StringComparison.OrdinalIgnoreCase) && File.Exists(path)
                    ? File.ReadAllBytes(path) : null;
            };

            // Progress runs its callback on the captured context, so the status is set there and
            // the render is queued through InvokeAsync.
            _result = await new AiPorterGenerator(Ai, Porters).Generate(FileName, bytes, companions, _description,
                new Progress<string>(text => { _status = text; InvokeAsync(StateHasChanged); }), _cancellation.Token);

            // The porter being replaced is discarded once the new one is in place.
            if (previous?.Porter is { } old)
                PorterProjectService.Discard(old);
            AiPorterGenerator.DeleteDraft(previous?.DraftFolder);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _error = ex.Message; }
        finally
        {
            _running = false;
            _status = null;
        }
    }

    private void Cancel() => _cancellation?.Cancel();

    /// <summary>Writes the porter where the user keeps their own and adds it to the installed ones.</summary>
    private async Task Save()
    {
        // Save is possible only once a draft folder exists; the button is disabled otherwise.
        if (_result?.DraftFolder is not { } draft) return;

        string target = UniqueFolder(Path.Combine(SaveRoot, Path.GetFileName(draft)));
        if (!await AlertService.ShowConfirm(
                L["Save the porter"],
                L["The porter is saved to \"{0}\" and compiled and run inside Zalralix with the same rights as the application itself. Its code was written by an AI; check it if the file comes from an untrusted source.", target],
                new AlertConfirmOptions { ConfirmButton = L["Save"], CancelButton = L["Cancel"] }))
            return;

        try
        {
            CopyFolder(draft, target);
            await Porters.AddFolder(target);
        }
        catch (Exception ex)
        {
            _error = ex.Message;
            return;
        }

        // The draft is removed only after the copy is added, because a failed copy or add returns
        // early with the draft still usable for another try.
        if (_result.Porter is { } porter)
            PorterProjectService.Discard(porter);
        AiPorterGenerator.DeleteDraft(draft);
        Completion?.TrySetResult(target);
        await Close();
    }

    /// <summary>The folder name, with -2, -3… appended while it is taken.</summary>
    private static string UniqueFolder(string folder)
    {
        string candidate = folder;
        // For example, with "P" and "P-2" both taken the result is "P-3"; the number is appended
        // to the base name, never to an earlier candidate.
        for (int number = 2; Directory.Exists(candidate); number++)
            candidate = $"{folder}-{number}";
        return candidate;
    }

    private static void CopyFolder(string from, string to)
    {
        foreach (string file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            string destination = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // Overwrite is allowed because the target comes from UniqueFolder and is new, so any
            // clash can only be within this copy.
            File.Copy(file, destination, overwrite: true);
        }
    }

    public void Dispose()
    {
        _cancellation?.Cancel();
        // A completed Completion means Save already discarded the porter and deleted the draft, so
        // they are not removed a second time.
        if (_result?.Porter is { } porter && Completion?.Task.IsCompleted != true)
        {
            // Closed before a porter was saved; the tested porter and its draft are removed.
            PorterProjectService.Discard(porter);
            AiPorterGenerator.DeleteDraft(_result.DraftFolder);
        }
        // TrySetResult makes this a no-op after Save, and otherwise gives an awaiting caller null
        // when the dialog closes without saving.
        Completion?.TrySetResult(null);
    }
}
