/*
 * Backs a Blazor component that lists stored PDF templates, loads one into an editable draft, and
 * shows an HTML preview rendered against a sample report. Create, duplicate, save, delete and
 * import go through the store, and each successful call reloads the template list. Create and
 * duplicate then make the new draft active, while delete and import reselect a template by id.
 * Logo, page-format and section-order edits restart a 500 ms one-shot timer, so a burst of changes
 * renders once; selecting or saving a new draft renders at once. The draft loaded for id "default"
 * is flagged built-in, and save and delete refuse to act on it.
 */
using CorUI.Controls;
using CorUI.Services;
using CorUI.Services.Alert;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Jalsavo.Vault.PdfReporting;
using Jalsavo.Vault.PdfReporting.Model;
using Jalsavo.Vault.PdfReporting.Rendering;
using Jalsavo.Vault.PdfReporting.Templates;

namespace PdfEditor;

/// <summary>
/// Template editor: a template list with lifecycle actions (create / duplicate / import / export / delete)
/// next to a restrained form and a debounced live preview. The built-in default template is locked.
/// </summary>
public partial class PdfTemplateEditor : IDisposable
{
    [Inject] private IStringLocalizer<PdfEditorLoc> L { get; set; } = default!;
    [Inject] private PdfTemplateStore Store { get; set; } = default!;
    [Inject] private PdfReportRenderer Renderer { get; set; } = default!;
    [Inject] private IFilePickerService FilePicker { get; set; } = default!;
    [Inject] private IAlertService AlertService { get; set; } = default!;

    /// <summary>
    /// Section keys offered for HTML overrides; SectionLabel has a display label for each.
    /// </summary>
    private static readonly string[] OverridableSections = ["cover", "meta", "metrics", "charts", "images"];
    private static readonly string[] PageFormats = ["A4", "A3", "A5", "Letter", "Legal"];

    private List<PdfTemplateInfo> Templates { get; set; } = [];
    private PdfTemplateDraft? Draft { get; set; }
    private string? PreviewHtml { get; set; }
    private bool _saving;
    private bool _previewPending;
    /// <summary>
    /// Replaced on every SchedulePreview, so only the last edit within 500 ms leads to a render.
    /// </summary>
    private Timer? _previewDebounce;

    private string? LogoDataUrl
    {
        get
        {
            // Null when there is no draft, no logo name, or no asset stored under that name;
            // otherwise the logo bytes become a base64 data URL, e.g. "logo.png" gives "data:<mime
            // for logo.png>;base64,...".
            if (Draft?.LogoAssetName is null || !Draft.Assets.TryGetValue(Draft.LogoAssetName, out var bytes))
                return null;

            return $"data:{PdfTemplatePackage.MimeTypeFor(Draft.LogoAssetName)};base64,{Convert.ToBase64String(bytes)}";
        }
    }

    protected override async Task OnInitializedAsync()
    {
        await ReloadTemplates();
        // An empty store list falls back to loading id "default".
        await SelectTemplate(Templates.FirstOrDefault()?.Id ?? "default");
    }

    private async Task ReloadTemplates() => Templates = [.. await Store.ListAsync()];

    private async Task SelectTemplate(string id)
    {
        try
        {
            var package = await Store.LoadAsync(id);
            // Only id "default" is marked built-in.
            Draft = PdfTemplateDraft.FromPackage(package, isBuiltIn: id == "default");
            RefreshPreviewNow();
        }
        catch (Exception ex)
        {
            await AlertService.ShowError(L["Error"], ex.Message);
        }
    }

    private async Task CreateTemplate()
    {
        // New templates start from a copy of the default package, with a fresh id and a name not
        // already in the list.
        var draft = PdfTemplateDraft.FromPackage(PdfDefaultTemplate.CreatePackage());
        draft.Id = PdfTemplateStore.NewId();
        draft.Name = UniqueName(L["New Template"]);
        await SaveDraft(draft);
    }

    private async Task DuplicateTemplate()
    {
        if (Draft is null) return;

        // Round-trips the current draft through a package, so unsaved edits are copied. The name
        // gets a " (Copy)" suffix and a number if that is taken.
        var draft = PdfTemplateDraft.FromPackage(Draft.ToPackage());
        draft.Id = PdfTemplateStore.NewId();
        draft.Name = UniqueName($"{Draft.Name} ({L["Copy"]})");
        await SaveDraft(draft);
    }

    /// <summary>
    /// Shared by create and duplicate: persist, reload the list, then make the draft active and
    /// render it. On failure the previous draft stays active.
    /// </summary>
    private async Task SaveDraft(PdfTemplateDraft draft)
    {
        try
        {
            await Store.SaveAsync(draft.ToPackage());
            await ReloadTemplates();
            Draft = draft;
            RefreshPreviewNow();
        }
        catch (Exception ex)
        {
            await AlertService.ShowError(L["Error"], ex.Message);
        }
    }

    private async Task SaveTemplate()
    {
        if (Draft is null || Draft.IsBuiltIn) return;

        // Cleared in finally, so it resets even when the store throws.
        _saving = true;
        try
        {
            // A blank name is replaced with a unique default name before saving.
            if (string.IsNullOrWhiteSpace(Draft.Name))
                Draft.Name = UniqueName(L["New Template"]);

            await Store.SaveAsync(Draft.ToPackage());
            await ReloadTemplates();
        }
        catch (Exception ex)
        {
            await AlertService.ShowError(L["Error"], ex.Message);
        }
        finally
        {
            _saving = false;
        }
    }

    private async Task DeleteTemplate()
    {
        if (Draft is null || Draft.IsBuiltIn) return;

        var confirmed = await AlertService.ShowConfirm(
            L["Delete template?"],
            L["\"{0}\" will be deleted permanently.", Draft.Name],
            new AlertConfirmOptions { ConfirmButton = L["Delete"], CancelButton = L["Cancel"], Style = AlertStyle.Error });

        if (!confirmed) return;

        await Store.DeleteAsync(Draft.Id);
        await ReloadTemplates();
        // After deletion the editor falls back to the default template.
        await SelectTemplate("default");
    }

    private async Task ImportTemplate()
    {
        var paths = await FilePicker.PickFilesAsync(new FilePickerOptions
        {
            Title = L["Import Template"],
            Filter = $"{L["PDF Template"]}|*.pdftpl"
        });

        // An empty list means the dialog was cancelled; only the first picked file is imported.
        if (paths.Count == 0) return;

        try
        {
            var package = await Store.ImportAsync(paths[0]);
            await ReloadTemplates();
            // Selects by the id carried in the imported package, so the file decides which entry
            // opens.
            await SelectTemplate(package.Template.Id);
        }
        catch (Exception ex)
        {
            await AlertService.ShowError(L["Error"], ex.Message);
        }
    }

    private async Task ExportTemplate()
    {
        if (Draft is null) return;

        var path = await FilePicker.SaveFileAsync(new FileSaveOptions
        {
            Title = L["Export Template"],
            DefaultFileName = Draft.Name + ".pdftpl",
            Filter = $"{L["PDF Template"]}|*.pdftpl"
        });

        // Null means the save dialog was cancelled.
        if (path is null) return;

        try
        {
            // Export what the user sees, including unsaved edits.
            if (!Draft.IsBuiltIn)
                await Store.SaveAsync(Draft.ToPackage());

            // A built-in draft is never saved here, so it is exported as stored.
            await Store.ExportAsync(Draft.Id, path);
        }
        catch (Exception ex)
        {
            await AlertService.ShowError(L["Error"], ex.Message);
        }
    }

    private async Task PickLogo()
    {
        if (Draft is null) return;

        var files = await FilePicker.PickFilesAsync(new FilePickerOptions
        {
            Title = L["Choose logo..."],
            Filter = $"{L["Images"]}|*.png;*.jpg;*.jpeg;*.svg;*.gif;*.webp"
        });

        if (files.Count == 0) return;

        var bytes = await File.ReadAllBytesAsync(files[0]);
        // The asset name is "logo" plus the lower-cased extension, e.g. "Brand.PNG" gives
        // "logo.png". The old logo asset is removed first, so a change of extension leaves no
        // stale entry.
        var assetName = "logo" + Path.GetExtension(files[0]).ToLowerInvariant();

        if (Draft.LogoAssetName is not null)
            Draft.Assets.Remove(Draft.LogoAssetName);

        Draft.Assets[assetName] = bytes;
        Draft.LogoAssetName = assetName;
        SchedulePreview();
    }

    private void RemoveLogo()
    {
        if (Draft?.LogoAssetName is null) return;

        Draft.Assets.Remove(Draft.LogoAssetName);
        Draft.LogoAssetName = null;
        SchedulePreview();
    }

    private void SetLogoPosition(PdfAlignment position)
    {
        if (Draft is null) return;
        Draft.LogoPosition = position;
        SchedulePreview();
    }

    private void MoveSection(int index, int direction)
    {
        if (Draft is null) return;

        var target = index + direction;
        // The swap is skipped when the target index is outside the list or the section at the
        // target is "cover". E.g. with cover at 0, index 1 and direction -1 give target 0, so
        // nothing happens.
        if (target < 0 || target >= Draft.Sections.Count || Draft.Sections[target].Key == "cover")
            return;

        (Draft.Sections[index], Draft.Sections[target]) = (Draft.Sections[target], Draft.Sections[index]);
        SchedulePreview();
    }

    private string? GetOverride(string key) => Draft?.HtmlOverrides.GetValueOrDefault(key);

    private void SetOverride(string key, string? value)
    {
        if (Draft is null) return;

        // Blank or whitespace-only input removes the key, so it counts as no override. No preview
        // is scheduled here.
        if (string.IsNullOrWhiteSpace(value))
            Draft.HtmlOverrides.Remove(key);
        else
            Draft.HtmlOverrides[key] = value;
    }

    private static string SectionLabel(string key) => key switch
    {
        "cover" => "Cover Page",
        "meta" => "Metadata",
        "metrics" => "Metrics",
        "charts" => "Graphs",
        "images" => "Images",
        _ => key
    };

    private static bool SupportsColumns(string key) => key is "metrics" or "charts" or "images";

    /// <summary>
    /// Null or non-numeric input gives 1, and numbers are clamped to 1..4, e.g. "7" gives 4 and "0"
    /// gives 1.
    /// </summary>
    private static int ParseColumns(object? value) =>
        int.TryParse(value?.ToString(), out var columns) ? Math.Clamp(columns, 1, 4) : 1;

    private string UniqueName(string baseName)
    {
        var name = baseName;
        var counter = 2;

        // The counter starts at 2: "New Template", then "New Template 2", "New Template 3". Names
        // are compared exactly against the list as last reloaded.
        while (Templates.Any(t => t.Name == name))
            name = $"{baseName} {counter++}";

        return name;
    }

    private void OnPageFormatChanged(string format)
    {
        if (Draft is null) return;
        // A null format falls back to "A4".
        Draft.PageFormat = format ?? "A4";
        SchedulePreview();
    }

    private void SchedulePreview()
    {
        _previewPending = true;
        _previewDebounce?.Dispose();
        // Fires once after 500 ms on a thread-pool thread. InvokeAsync moves the render onto the
        // component's dispatcher, and the returned task is discarded.
        _previewDebounce = new Timer(_ => _ = InvokeAsync(RefreshPreviewNow), null, 500, Timeout.Infinite);
    }

    private void RefreshPreviewNow()
    {
        if (Draft is null)
        {
            PreviewHtml = null;
            _previewPending = false;
            return;
        }

        try
        {
            // Always renders the fixed sample report with the draft's current package.
            PreviewHtml = Renderer.ComposeHtml(PdfSampleReport.Create(), Draft.ToPackage());
        }
        catch (Exception ex)
        {
            // A render failure shows the HTML-encoded exception message in the preview pane
            // instead of propagating.
            PreviewHtml = "<pre style=\"color:#b00020;white-space:pre-wrap;font-family:monospace;padding:16px;\">"
                          + System.Net.WebUtility.HtmlEncode(ex.Message) + "</pre>";
        }

        _previewPending = false;
        // Needed because a timer callback is not a UI event, so Blazor would not re-render on its
        // own.
        StateHasChanged();
    }

    /// <summary>
    /// Disposes the pending debounce timer when the component goes away.
    /// </summary>
    public void Dispose() => _previewDebounce?.Dispose();
}
