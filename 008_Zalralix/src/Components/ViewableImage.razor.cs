/*
 * Makes an image tile open a viewer dialog. After the first render it imports a JS module and
 * attaches it to the tile element with a .NET reference, so the script can call OpenFromTile. That
 * call opens ImageViewerDialog with the file, measurement and source id. DisposeAsync detaches the
 * script and releases both references.
 */
using CorUI;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Microsoft.Extensions.Localization;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using System;
using System.Threading.Tasks;

namespace Zalralix.Components;

public partial class ViewableImage : IAsyncDisposable
{
    [Inject]
    private IJSRuntime Js { get; set; }

    [Inject]
    private IStringLocalizer<Global> L { get; set; }

    [Parameter, EditorRequired]
    public FileReference File { get; set; }

    [Parameter, EditorRequired]
    public CompactMeasurement Measurement { get; set; }

    [Parameter]
    public string SourceId { get; set; } = "";

    [Parameter] public string Width { get; set; } = "300";
    [Parameter] public string Height { get; set; } = "300";

    private ElementReference _tile;
    private IJSObjectReference _module;
    private DotNetObjectReference<ViewableImage> _reference;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Setup runs once; later renders would otherwise import and attach again.
        if (!firstRender)
            return;

        try
        {
            // Created before the import, so if the import fails it is still released in
            // DisposeAsync.
            _reference = DotNetObjectReference.Create(this);
            _module = await Js.InvokeAsync<IJSObjectReference>("import", "./_content/Zalralix/Components/ViewableImage.razor.js");
            await _module.InvokeVoidAsync("attach", _tile, _reference);
        }
        catch (JSDisconnectedException)
        {
            // The circuit went away before setup finished; nothing to clean up.
        }
    }

    [JSInvokable]
    public Task OpenFromTile()
    {
        // Calls from JS arrive outside the component's dispatcher, so Open is run through
        // InvokeAsync.
        return InvokeAsync(Open);
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // Null when setup never finished; detach is skipped but the reference below is still
            // disposed.
            if (_module != null)
            {
                await _module.InvokeVoidAsync("detach", _tile);
                await _module.DisposeAsync();
            }
        }
        catch (JSDisconnectedException)
        {
            // The page navigated away; the circuit is already gone.
        }

        _reference?.Dispose();
    }

    private async Task Open()
    {
        var title = File.Name;
        // A null or empty file name falls back to the localized "Image" title.
        if (string.IsNullOrEmpty(title))
            title = L["Image"];

        await CorDialog.Open<ImageViewerDialog>(dialog =>
        {
            dialog.Title = title;
            dialog.Measurement = Measurement;
            dialog.BaseFile = File;
            dialog.BaseSourceId = SourceId;
        });
    }
}
