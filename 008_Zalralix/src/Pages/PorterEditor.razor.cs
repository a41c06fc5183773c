/*
 * Edits and tests a porter project folder inside a window. Porters come from PorterProjectService,
 * and selecting one opens its first .cs file, or porter.json if it has none. Edits live as
 * in-memory drafts keyed by relative file name, and a dirty set marks which drafts still need
 * writing. Build writes every dirty draft, asks the service to recompile, and filters the result's
 * diagnostics down to the open file. Tests run the porter on a picked or dropped sample and build
 * first when anything is dirty; after render, a JavaScript module registers the drop zone and
 * calls back into the page.
 */
using CorUI;
using CorUI.Controls;
using CorUI.Services;
using CorUI.Services.Alert;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Zalralix.Components;
using Zalralix.Helpers;
using Zalralix.Porters;
using Zalralix.Services;
using Zalralix.Services.ImageLab;
using Zalralix.Services.ImageLab.Projects;
using Zalralix.Services.Porters;
using System.Text;

namespace Zalralix.Pages;

/// <summary>
/// Develops porter packages: loads or creates a folder of <c>.cs</c> files, recompiles the
/// package on build, and tests it against a sample file.
/// </summary>
public partial class PorterEditor : ZalralixWindow, IDisposable
{
   [Inject] private PorterProjectService Porters { get; set; } = null!;
   [Inject] private IStringLocalizer<Global> L { get; set; } = null!;
   [Inject] private IFilePickerService FilePicker { get; set; } = null!;
   [Inject] private IAlertService AlertService { get; set; } = null!;
   [Inject] private IJSRuntime Js { get; set; } = null!;

   public override int Width { get; set; } = 1200;
   public override int Height { get; set; } = 820;

   private LoadedPorter? _selected;
   private string? _file;
   private string _code = "";
   /// <summary>
   /// Loaded and edited texts per relative file name, compared ignoring case. They are cleared only
   /// when a different porter folder is selected, so switching files within one porter keeps
   /// unsaved edits.
   /// </summary>
   private readonly Dictionary<string, string> _drafts =
      new(StringComparer.OrdinalIgnoreCase);
   /// <summary>
   /// Files whose draft has not been written since it was edited. Build writes every entry, and a
   /// non-empty set makes RunSample build before testing.
   /// </summary>
   private readonly HashSet<string> _dirty = new(StringComparer.OrdinalIgnoreCase);
   private bool _building;
   private bool _testing;
   private PorterTestResult? _test;
   /// <summary>
   /// With _lastDropped set this is the dropped file's name; otherwise it is a disk path that
   /// RetestLastSample reads again.
   /// </summary>
   private string? _lastSample;
   private byte[]? _lastDropped;
   /// <summary>
   /// Replaced on each test run; the previous source is cancelled first, and Dispose cancels the
   /// current one.
   /// </summary>
   private CancellationTokenSource? _testCancellation;
   private ZalralixCodeEditor? _editor;
   private IReadOnlyList<EditorDiagnostic> _fileDiagnostics = Array.Empty<EditorDiagnostic>();

   /// <summary>Position to reveal once the code editor is mounted (switching files recreates it).</summary>
   private (int Line, int Column)? _pendingReveal;

   private const int PreviewRows = 50;

   /// <summary>
   /// Subscribes before awaiting Initialize, then selects the first listed porter when nothing is
   /// selected yet.
   /// </summary>
   protected override async Task OnInitializedAsync()
   {
      Porters.Changed += OnPortersChanged;
      await Porters.Initialize();

      if (_selected is null)
      {
         LoadedPorter? porter = Porters.Porters.FirstOrDefault();
         if (porter is not null)
            Select(porter);
      }
   }

   /// <summary>
   /// The body runs through InvokeAsync so state changes and rendering happen on the component's
   /// dispatcher. _selected is fetched again by folder so the page shows the service's current
   /// object; if Find yields null, the selection becomes null.
   /// </summary>
   private void OnPortersChanged()
   {
      InvokeAsync(() =>
      {
         if (_selected is not null)
            _selected = Porters.Find(_selected.Folder);

         UpdateFileDiagnostics();
         StateHasChanged();
      });
   }

   /// <summary>
   /// Examples: "Main.CS" gives csharp, "porter.json" gives json, and anything else gives text.
   /// </summary>
   private static string LanguageOf(string file) =>
      file.EndsWith(".cs", StringComparison.OrdinalIgnoreCase) ? "csharp" :
      file.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "json" : "text";

   private void UpdateFileDiagnostics()
   {
      if (_selected is null || _file is null)
      {
         _fileDiagnostics = Array.Empty<EditorDiagnostic>();
         return;
      }

      string path = Path.GetFullPath(Path.Combine(_selected.Folder, _file));

      _fileDiagnostics = _selected.Diagnostics
         .Where(diagnostic => diagnostic.Line > 0 && Path.IsPathRooted(diagnostic.File) &&
            string.Equals(Path.GetFullPath(diagnostic.File), path, StringComparison.OrdinalIgnoreCase))
         .Select(diagnostic => new EditorDiagnostic(diagnostic.Line, diagnostic.Column,
            diagnostic.Message, diagnostic.IsError))
         .ToList();
   }

   /// <summary>
   /// Re-selecting the same folder, as with a refreshed object, keeps drafts, dirty marks and the
   /// last test result. Only a different folder discards them.
   /// </summary>
   private void Select(LoadedPorter porter)
   {
      if (_selected?.Folder != porter.Folder)
      {
         _drafts.Clear();
         _dirty.Clear();
         _test = null;
      }

      _selected = porter;
      string first = porter.Files.FirstOrDefault(file =>
         file.EndsWith(".cs", StringComparison.OrdinalIgnoreCase)) ?? "porter.json";
      OpenFile(first);
   }

   private void OpenFile(string file)
   {
      if (_selected is null)
         return;

      _file = file;
      LoadText(file);
      UpdateFileDiagnostics();
   }

   /// <summary>
   /// Reads the disk only on the first open of a file; later opens return the draft, so unsaved
   /// text survives file switches. A missing file yields an empty draft.
   /// </summary>
   private void LoadText(string file)
   {
      if (!_drafts.TryGetValue(file, out string? code))
      {
         string path = Path.Combine(_selected!.Folder, file);
         code = File.Exists(path) ? File.ReadAllText(path) : "";

         // Remember files with CRLF line endings so writing them back keeps those endings.
         if (code.Contains("\r\n", StringComparison.Ordinal))
            _crlf.Add(file);

         _drafts[file] = code;
      }

      _code = code;
   }

   /// <summary>
   /// Every change marks the file dirty, even when the text matches the disk again.
   /// </summary>
   private void OnCodeChanged(string code)
   {
      if (_file is null)
         return;

      _code = code;
      _drafts[_file] = code;
      _dirty.Add(_file);
   }

   /// <summary>
   /// The editor is flushed before the dirty check; only the open file is written, and only if it
   /// is marked dirty.
   /// </summary>
   private async Task Save()
   {
      if (_editor is not null)
         await _editor.Flush();

      if (_selected is null || _file is null || !_dirty.Contains(_file))
         return;

      await WriteDraft(_file);
   }

   // Files that were read with CRLF are written back with CRLF.
   private readonly HashSet<string> _crlf = new(StringComparer.OrdinalIgnoreCase);

   /// <summary>
   /// Writes to a .tmp sibling and then moves it over the target, so the target is replaced whole.
   /// For CRLF files the text is first normalised to LF and then every LF is expanded, so
   /// "a\r\nb\nc" becomes "a\r\nb\r\nc" without doubling carriage returns. A failure shows an
   /// error, leaves the file dirty, and does not propagate.
   /// </summary>
   private async Task WriteDraft(string file)
   {
      string path = Path.Combine(_selected!.Folder, file);

      try
      {
         string tmp = path + ".tmp";
         string content = _drafts[file];
         if (_crlf.Contains(file))
            content = content.Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\n", "\r\n", StringComparison.Ordinal);

         await File.WriteAllTextAsync(tmp, content, new UTF8Encoding(false));
         File.Move(tmp, path, overwrite: true);
         _dirty.Remove(file);
      }
      catch (Exception ex)
      {
         await AlertService.ShowError(L["Save failed"], ex.Message);
      }
   }

   /// <summary>
   /// _building is reset in finally, so a throwing Rebuild does not leave the flag set. A draft
   /// that fails to write stays dirty but does not stop the rebuild.
   /// </summary>
   private async Task Build()
   {
      if (_selected is null)
         return;

      _building = true;
      try
      {
         if (_editor is not null)
            await _editor.Flush();

         // The compiler reads the files from disk.
         foreach (string file in _dirty.ToList())
            await WriteDraft(file);

         // Replaces the selection with the rebuilt porter so its diagnostics and success state are
         // current.
         _selected = await Porters.Rebuild(_selected.Folder);
         UpdateFileDiagnostics();
      }
      finally
      {
         _building = false;
      }
   }

   /// <summary>C# IntelliSense over the draft texts, so unsaved edits see each other.</summary>
   private Task<(int ReplaceStart, List<ScriptCompletionItem> Items)> Complete(
      string code, int caret, CancellationToken cancellationToken)
   {
      // With no selection or no open file, the result is an empty list that replaces from the
      // caret.
      if (_selected is null || _file is null)
         return Task.FromResult((caret, new List<ScriptCompletionItem>()));

      // Every .cs file of the porter is included. The open file uses the text passed in by the
      // editor, and the others use their draft, or their disk text when they have none.
      Dictionary<string, string> texts = _selected.Files
         .Where(file => file.EndsWith(".cs", StringComparison.OrdinalIgnoreCase))
         .ToDictionary(file => file, file => file == _file ? code : Draft(file));

      return PorterCompletionService.GetCompletions(texts, _file, caret, cancellationToken);
   }

   /// <summary>
   /// Unlike LoadText, this neither caches the text nor records CRLF endings.
   /// </summary>
   private string Draft(string file)
   {
      if (_drafts.TryGetValue(file, out string? text))
         return text;

      string path = Path.Combine(_selected!.Folder, file);
      return File.Exists(path) ? File.ReadAllText(path) : "";
   }

   private async Task NewPorter()
   {
      string? title = await AlertService.ShowInput(L["New porter"],
         L["What format should the porter read? The name becomes the porter's title, e.g. \"LIMS export\"."],
         new AlertInputOptions
         {
            ConfirmButton = L["Next"],
            CancelButton = L["Cancel"],
            Placeholder = L["LIMS export"]
         });

      // A blank or cancelled title, or a cancelled folder pick, ends the flow without creating
      // anything.
      if (string.IsNullOrWhiteSpace(title))
         return;

      string? parent = await FilePicker.PickFolderAsync(new FolderPickerOptions
      {
         Title = L["Where should the porter project be created?"]
      });

      if (string.IsNullOrEmpty(parent))
         return;

      try
      {
         // The trimmed title is passed on, and the new porter is selected only if the service can
         // find its folder afterwards.
         string folder = await Porters.CreatePorter(parent, title.Trim());
         LoadedPorter? porter = Porters.Find(folder);
         if (porter is not null)
            Select(porter);
      }
      catch (Exception ex)
      {
         await AlertService.ShowError(L["New porter"], ex.Message);
      }
   }

   private async Task AddFolder()
   {
      string? folder = await FilePicker.PickFolderAsync(new FolderPickerOptions
      {
         Title = L["Add porter folder"]
      });

      if (string.IsNullOrEmpty(folder))
         return;

      bool confirmed = await AlertService.ShowConfirm(L["Add porter folder"],
         L["Porters from \"{0}\" are compiled and run inside Zalralix with the same rights as the application itself. Only add folders whose code you trust.", folder],
         new AlertConfirmOptions { ConfirmButton = L["Add"], CancelButton = L["Cancel"] });

      // The folder is handed to the service only after the user confirms the warning.
      if (confirmed)
         await Porters.AddFolder(folder);
   }

   private async Task RemoveFolder(string folder)
   {
      bool confirmed = await AlertService.ShowConfirm(L["Remove porter folder?"],
         L["\"{0}\" is only removed from Zalralix; the folder itself stays untouched.", folder],
         new AlertConfirmOptions { ConfirmButton = L["Remove"], CancelButton = L["Cancel"] });

      if (!confirmed)
         return;

      // The selection is cleared when the selected folder starts with the removed path, compared
      // ignoring case, before the service removes it.
      if (_selected is not null && _selected.Folder.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
      {
         _selected = null;
         _file = null;
      }

      await Porters.RemoveFolder(folder);
   }

   private async Task AddSourceFile()
   {
      if (_selected is null)
         return;

      string? name = await AlertService.ShowInput(L["New file"], L["Name of the C# file"],
         new AlertInputOptions { ConfirmButton = L["Create"], CancelButton = L["Cancel"], Placeholder = "Helpers.cs" });

      if (string.IsNullOrWhiteSpace(name))
         return;

      // Names are trimmed and get ".cs" only when it is missing: "Helpers" becomes Helpers.cs,
      // while "Util.CS" is kept as is.
      string file = name.Trim().EndsWith(".cs", StringComparison.OrdinalIgnoreCase) ? name.Trim() : name.Trim() + ".cs";
      string path = Path.Combine(_selected.Folder, file);

      if (File.Exists(path) || file.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
      {
         await AlertService.ShowError(L["New file"], L["\"{0}\" exists already or is not a valid file name.", file]);
         return;
      }

      string type = Path.GetFileNameWithoutExtension(file);
      // Writes a stub static class named after the file, then rebuilds so Files lists the new file
      // before it is opened.
      await File.WriteAllTextAsync(path, $"namespace Porters;\n\ninternal static class {type}\n{{\n}}\n", new UTF8Encoding(false));

      _selected = await Porters.Rebuild(_selected.Folder);
      OpenFile(file);
   }

   /// <summary>Opens a dialog and tests the porter against the chosen sample file.</summary>
   private async Task TestWithFile()
   {
      IReadOnlyList<string> picked = await FilePicker.PickFilesAsync(new FilePickerOptions
      {
         Title = L["Test with file"],
         AllowMultiple = false
      });

      // A cancelled picker yields no path, and nothing runs.
      string? path = picked.FirstOrDefault();
      if (path is not null)
         await RunTest(path);
   }

   /// <summary>
   /// A dropped sample replays its stored bytes without a sibling lookup. A picked sample is read
   /// from disk again through RunTest, and with no sample yet nothing happens.
   /// </summary>
   private Task RetestLastSample()
   {
      if (_lastDropped is null || _lastSample is null)
         return _lastSample is null ? Task.CompletedTask : RunTest(_lastSample);

      return RunSample(_lastSample, _lastDropped, null);
   }

   /// <summary>Invoked from JavaScript when a sample file is dropped onto the editor.</summary>
   [JSInvokable]
   public async Task OnSampleDropped(string name, string base64)
   {
      // Name and bytes are stored before the run, so a retest works even if this test fails.
      byte[] data = Convert.FromBase64String(base64);
      _lastSample = name;
      _lastDropped = data;
      await InvokeAsync(() => RunSample(name, data, null));
   }

   /// <summary>
   /// The size is shown in whole MB by integer division: 70,000,000 bytes divided by 1,048,576
   /// gives 66.
   /// </summary>
   [JSInvokable]
   public Task OnSampleRejected(string name, long size) =>
      InvokeAsync(() => AlertService.ShowError(L["Test with file"],
         L["\"{0}\" is {1:N0} MB; files up to 64 MB can be dropped. Use \"Test with file\" instead.", name, size / (1024 * 1024)]));

   private async Task RunTest(string path)
   {
      byte[] data;
      try
      {
         data = await File.ReadAllBytesAsync(path);
      }
      catch (Exception ex)
      {
         // A read failure shows the error and leaves the last sample unchanged.
         await AlertService.ShowError(L["Test with file"], ex.Message);
         return;
      }

      _lastSample = path;
      // A picked file may have siblings on disk; a dropped one never has any.
      _lastDropped = null;
      string? directory = Path.GetDirectoryName(path);
      // The resolver combines a relative name with the sample's directory. It returns bytes only
      // if the full path stays under that directory and the file exists; otherwise it returns
      // null.
      await RunSample(Path.GetFileName(path), data, relative =>
      {
         if (directory is null)
            return null;

         string resolved = Path.GetFullPath(Path.Combine(directory, relative));
         // The trailing separator makes C:\data\ a prefix of C:\data\x.csv but not of
         // C:\data2\x.csv; "..\x.csv" resolves outside and yields null.
         string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)) + Path.DirectorySeparatorChar;
         return resolved.StartsWith(root, StringComparison.OrdinalIgnoreCase) && File.Exists(resolved)
            ? File.ReadAllBytes(resolved)
            : null;
      });
   }

   /// <summary>
   /// Builds unsaved changes, then runs the selected porter against the sample if it compiles.
   /// </summary>
   private async Task RunSample(string fileName, byte[] data, Func<string, byte[]?>? sibling)
   {
      if (_selected is null)
         return;

      // Build writes the drafts and recompiles, so the test sees the current text.
      if (_dirty.Count > 0)
         await Build();

      // Checked after the possible rebuild, so it reflects the latest compile.
      if (!_selected.Succeeded)
      {
         await AlertService.ShowError(L["Test with file"], L["The porter does not build yet; fix the errors below first."]);
         return;
      }

      _testing = true;
      // Any test still running is cancelled, and each run gets its own token.
      _testCancellation?.Cancel();
      _testCancellation = new CancellationTokenSource();
      // Renders the testing state before the awaited run starts.
      StateHasChanged();

      try
      {
         _test = await PorterProjectService.Test(_selected, fileName, data, sibling, _testCancellation.Token);
      }
      catch (Exception ex)
      {
         // On failure the previous result stays in _test.
         await AlertService.ShowError(L["Test with file"], ex.Message);
      }
      finally
      {
         _testing = false;
         StateHasChanged();
      }
   }

   protected override async Task OnAfterRenderAsync(bool firstRender)
   {
      // Registration happens once, and only when the page is licensed and the drop-zone element
      // reference has a context. Module and object reference are reused across attempts. A
      // disconnect leaves _dropRegistration null, so a later render tries again.
      if (_dropRegistration is null && Porters.IsLicensed && _dropZone.Context is not null)
      {
         try
         {
            _self ??= DotNetObjectReference.Create(this);
            _module ??= await Js.InvokeAsync<IJSObjectReference>("import", PorterEditorScriptPath);
            _dropRegistration = await _module.InvokeAsync<IJSObjectReference>("registerDropZone",
               _dropZone, _self);
         }
         catch (JSDisconnectedException)
         {
         }
      }

      // The reveal is consumed after render, because switching files recreates the editor.
      if (_pendingReveal is { } position && _editor is not null)
      {
         _pendingReveal = null;
         await _editor.Reveal(position.Line, position.Column);
      }
   }

   /// <summary>Path of the page's JavaScript module.</summary>
   private const string PorterEditorScriptPath = "./_content/Zalralix/Pages/PorterEditor.razor.js";

   private ElementReference _dropZone;
   private IJSObjectReference? _module;
   private IJSObjectReference? _dropRegistration;
   private DotNetObjectReference<PorterEditor>? _self;

   /// <summary>Opens the licence manager; installing the Porters licence lights the editor up.</summary>
   private Task OpenLicenceManager() => CorWindow.OpenOrShow<LicenceManager>();

   /// <summary>
   /// Opens the file an error or warning points at, scrolled to the reported position.
   /// </summary>
   private void GoTo(StepDiagnostic diagnostic)
   {
      // Diagnostics without a rooted path are ignored. The file opens only if its path relative to
      // the porter folder is one of the porter's files.
      if (_selected is null || string.IsNullOrEmpty(diagnostic.File) || !Path.IsPathRooted(diagnostic.File))
         return;

      string relative = Path.GetRelativePath(_selected.Folder, diagnostic.File);
      if (_selected.Files.Contains(relative, StringComparer.OrdinalIgnoreCase))
      {
         OpenFile(relative);
         // Switching files recreates the editor, so the position is applied after rendering.
         _pendingReveal = (diagnostic.Line, diagnostic.Column);
      }
   }

   /// <summary>
   /// Unsubscribes, cancels any running test, and starts releasing the script objects.
   /// </summary>
   public void Dispose()
   {
      Porters.Changed -= OnPortersChanged;
      _testCancellation?.Cancel();
      DisposeScripts();
   }

   /// <summary>
   /// The registration is told to dispose before its reference is released, and then the module is
   /// released. A disconnected circuit is tolerated, and _self is disposed in either case.
   /// </summary>
   private async Task DisposeScripts()
   {
      try
      {
         if (_dropRegistration is not null)
         {
            await _dropRegistration.InvokeVoidAsync("dispose");
            await _dropRegistration.DisposeAsync();
         }

         if (_module is not null)
            await _module.DisposeAsync();
      }
      catch (JSDisconnectedException)
      {
      }

      _self?.Dispose();
   }
}
