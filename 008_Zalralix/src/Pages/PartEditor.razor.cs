/*
 * Loads the part named by the route, shows its stored image as a base64 data URI and lets the user
 * replace that image and place, name, set repeat counts on and delete measurement points. After
 * the first render a JavaScript module is imported and given the image element and a .NET
 * reference, so that clicks on the image come back through OnImageClicked as fractional
 * coordinates. Each change to the part is saved by passing the whole part to UpdatePart.
 * DisposeAsync releases the .NET reference and the module.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CorUI.Controls;
using CorUI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.Jobs;

namespace Zalralix.Pages;

/// <summary>
/// Editor for a <see cref="Part"/>: store a photo of the part and place measurement points on it.
/// </summary>
[Route("/part-editor/{PartId}")]
public partial class PartEditor : ZalralixWindow, IAsyncDisposable
{
    /// <summary>Metadata key holding the MIME type of the stored image.</summary>
    public const string ImageMimeTypeKey = "ImageMimeType";

    // Inject Services
    [Inject]
    private IPartService PartService { get; set; } = null!;

    [Inject]
    private IMeasurementService MeasurementService { get; set; } = null!;

    [Inject]
    private IFilePickerService FilePicker { get; set; } = null!;

    [Inject]
    private IJSRuntime Js { get; set; } = null!;

    [Inject]
    IStringLocalizer<Global> L { get; set; } = null!;

    #region Setup

    private Part? _part;
    private string? _imageSrc;
    private string? _selectedPointId;
    private ElementReference _imageArea;
    private IJSObjectReference? _module;
    private DotNetObjectReference<PartEditor>? _self;

    /// <summary>
    /// With no part loaded this returns a new empty list on every access, so markup can enumerate
    /// it safely, but anything added to it is not kept.
    /// </summary>
    private List<PartPoint> Points => _part?.Points ?? [];

    public override int Width { get; set; } = 1100;

    public override int Height { get; set; } = 720;

    [Parameter] public string PartId { get; set; } = "";

    protected override async Task OnInitializedAsync()
    {
        // With an empty PartId nothing is fetched, _part stays null and LoadImage clears the
        // image.
        if (!string.IsNullOrEmpty(PartId)) {
            _part = await PartService.GetPart(PartId);
        }

        Title = L["Edit part"].Value;
        await LoadImage();
     }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // This runs only once because _imageArea is bound only after the first render, so the
        // module cannot be initialised earlier.
        if (!firstRender) return;

        _self = DotNetObjectReference.Create(this);
        _module = await Js.InvokeAsync<IJSObjectReference>("import", "./_content/Zalralix/Pages/PartEditor.razor.js");
        await _module.InvokeVoidAsync("init", _imageArea, _self);
    }

    private async Task LoadImage()
    {
        if (_part?.ImageFileId == null) {
            _imageSrc = null;
            return;
        }

        // Falls back to image/png when the metadata has no recorded type.
        var mime = _part.Metadata.TryGetValue(ImageMimeTypeKey, out var stored) ? stored : "image/png";
        var bytes = await MeasurementService.LoadFile(_part.ImageFileId);
        // An empty file gives no image, which also makes OnImageClicked ignore clicks; for
        // example, bytes 1,2,3 stored as JPEG give data:image/jpeg;base64,AQID.
        _imageSrc = bytes.Length == 0 ? null : $"data:{mime};base64,{Convert.ToBase64String(bytes)}";
    }

    #endregion

    #region Actions

    /// <summary>Lets the user choose an image file and stores it on the part.</summary>
    private async Task PickImage()
    {
        var picked = await FilePicker.PickFilesAsync(new FilePickerOptions
        {
            Title = L["Open image file"],
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.webp|All files|*.*"
        });
        // A cancelled picker or a missing part stores nothing, and only the first chosen file is
        // used.
        if (picked.Count == 0 || _part == null) return;

        var path = picked[0];
        var bytes = await File.ReadAllBytesAsync(path);
        var mime = MimeFromExtension(Path.GetExtension(path));

        // The MIME type goes into metadata next to the new file id so that LoadImage can rebuild a
        // matching data URI after the save.
        _part.ImageFileId = await PartService.StoreImage(bytes, mime);
        _part.Metadata[ImageMimeTypeKey] = mime;
        await PartService.UpdatePart(_part);
        await LoadImage();
        StateHasChanged();
    }

    /// <summary>
    /// Matching ignores case, so .JPG gives image/jpeg, while unknown or empty extensions give
    /// image/png.
    /// </summary>
    private static string MimeFromExtension(string extension) => extension.ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".bmp" => "image/bmp",
        ".webp" => "image/webp",
        _ => "image/png"
    };

    /// <summary>
    /// Invoked from the client. <paramref name="x"/> and <paramref name="y"/> are the click position
    /// as fractions of the displayed image, each in the range 0..1.
    /// </summary>
    [JSInvokable]
    public async Task OnImageClicked(double x, double y)
    {
        // Points are only added while an image is shown, since their coordinates are relative to
        // it.
        if (_part == null || _imageSrc == null) return;

        // The N format gives 32 hex digits without hyphens.
        var point = new PartPoint { PointId = Guid.NewGuid().ToString("N"), X = x, Y = y };
        _part.Points.Add(point);
        _selectedPointId = point.PointId;
        await PartService.UpdatePart(_part);
        // The call arrives through JS interop, so the re-render is dispatched onto the component's
        // context.
        await InvokeAsync(StateHasChanged);
    }

    private void SelectPoint(string pointId)
    {
        // Clicking the selected point again clears the selection.
        _selectedPointId = _selectedPointId == pointId ? null : pointId;
    }

    private async Task RenamePart(string? name)
    {
        // Blank names and names equal to the current one after trimming skip the save.
        if (_part == null || string.IsNullOrWhiteSpace(name) || name.Trim() == _part.Name) {
            return;
        }

        _part.Name = name.Trim();
        await PartService.UpdatePart(_part);
    }

    private async Task RenamePoint(PartPoint point, string? name)
    {
        // A null name becomes empty, so PointLabel falls back to the numbered label.
        point.Name = name?.Trim() ?? "";
        await PartService.UpdatePart(_part!);
    }

    private async Task SetRepeatCount(PartPoint point, string? value)
    {
        if (!int.TryParse(value, out var count)) return;
        // Input that is not an integer is ignored; for example, "150" becomes 99, and "0" or "-3"
        // becomes 1.
        point.RepeatCount = Math.Clamp(count, 1, 99);
        await PartService.UpdatePart(_part!);
    }

    private async Task DeletePoint(PartPoint point)
    {
        _part!.Points.Remove(point);
        // This keeps the selection from pointing at a point that no longer exists.
        if (_selectedPointId == point.PointId) _selectedPointId = null;
        await PartService.UpdatePart(_part);
    }

    /// <summary>
    /// The index is zero-based, so index 0 shows as Point 1.
    /// </summary>
    private string PointLabel(PartPoint point, int index) =>
        string.IsNullOrEmpty(point.Name) ? L["Point {0}", index + 1] : point.Name;

    /// <summary>Formats a 0..1 fraction as a percentage for the point's screen position.</summary>
    private static string PercentOf(double normalized) =>
        (normalized * 100).ToString("0.###", CultureInfo.InvariantCulture) + "%";

    #endregion

    public async ValueTask DisposeAsync()
    {
        _self?.Dispose();
        if (_module != null) {
            // The connection may already be gone during teardown, in which case the module cannot
            // be released and the error is ignored.
            try {
                await _module.DisposeAsync();
            }
            catch (JSDisconnectedException) { }
        }
    }
}
