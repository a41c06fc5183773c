/*
 * Shows a stored file as an image whose source URL is fetched in the background. OnParametersSet
 * starts a fetch only when the file id differs from the one last started, and cancels any earlier
 * fetch through the shared token source. The result is stored in ImageSrc on the renderer's
 * context and followed by a re-render. BuildRenderTree chooses a spinner placeholder, a filling
 * image or a box-bounded image from ImageSrc and Fill, and Dispose cancels whatever fetch is still
 * running.
 */
namespace Zalralix.Components
{
    using CorUI.Controls;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using Zalralix;
    using Zalralix.Services;
    using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

    /// <summary>
    /// Loads a stored file through the media URL service and shows it as an image.
    /// </summary>
    public class AsyncImage : ComponentBase, IDisposable
    {
        /// <summary>
        /// Appended as raw markup after whichever element each render draws, so the classes used
        /// below are defined wherever the component appears.
        /// </summary>
        private const string Styles = @"<style>
    .placeholder-loading {
        background: gray;
        display: flex;
        justify-content: center;
        align-items: center;
    }

    /* Width/Height are an upper bound: the image keeps its real aspect ratio and shrinks to
       fit within that box, so nothing is stretched into a square. */
    .async-image {
        width: auto;
        height: auto;
        object-fit: contain;
        display: block;
    }

    .async-image-fill {
        position: absolute;
        inset: 0;
        width: 100%;
        height: 100%;
        object-fit: contain;
        pointer-events: none;
    }
</style>";

        private string? _loadedFileId;
        /// <summary>
        /// Token source of the current fetch; it is replaced for each new file and cancelled so
        /// that a late result for an older file is dropped.
        /// </summary>
        private CancellationTokenSource? _cts;

        [Parameter]
        public FileReference FileRef { get; set; }

        [Parameter]
        public string Width { get; set; } = "200";

        [Parameter]
        public string Height { get; set; } = "200";

        [Parameter]
        public bool Fill { get; set; }

        [Parameter]
        public bool Upscale { get; set; }

        [Parameter]
        public string? ExtraClass { get; set; }

        [Parameter]
        public string? Style { get; set; }

        [Inject]
        private IMeasurementService MeasurementService { get; set; }

        [Inject]
        private IMediaUrlService MediaUrls { get; set; }

        private string? ImageSrc { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // While no URL is known, a non-fill image shows a gray box of exactly Width by Height
            // pixels with a spinner, and a fill image draws nothing.
            if (ImageSrc == null)
            {
                if (!Fill)
                {
                    builder.OpenElement(0, "div");
                    builder.AddAttribute(1, "class", "placeholder-loading");
                    builder.AddAttribute(2, "style", $"width: {Width}px; height: {Height}px");
                    builder.OpenComponent<Spinner>(3);
                    builder.CloseComponent();
                    builder.CloseElement();
                }
            }
            else if (Fill)
            {
                // The fill variant is absolutely positioned with inset 0, so it covers its nearest
                // positioned ancestor and ignores Width and Height.
                builder.OpenElement(4, "img");
                builder.AddAttribute(5, "class", "async-image async-image-fill " + ExtraClass);
                builder.AddAttribute(6, "src", ImageSrc);
                builder.AddAttribute(7, "alt");
                builder.AddAttribute(8, "style", Style);
                builder.CloseElement();
            }
            else
            {
                // Upscale sets the width, so small images grow to the box, while the default only
                // caps it. With Width "200" and Height "150" the default gives "max-width:
                // min(200px, 100%); max-height: 150px;", and Style is appended after it.
                var sizeStyle = Upscale
                    ? $"width: min({Width}px, 100%); max-height: {Height}px;"
                    : $"max-width: min({Width}px, 100%); max-height: {Height}px;";

                builder.OpenElement(9, "img");
                builder.AddAttribute(10, "class", "async-image " + ExtraClass);
                builder.AddAttribute(11, "src", ImageSrc);
                builder.AddAttribute(12, "alt", "Image");
                builder.AddAttribute(13, "style", sizeStyle + " " + Style);
                builder.CloseElement();
            }

            builder.AddMarkupContent(14, Styles);
        }

        protected override void OnParametersSet()
        {
            // Only re-fetch when the file actually changed; OnParametersSet also runs on unrelated
            // parameter changes from the parent and must not cancel a fetch that is already in flight.
            if (_loadedFileId == FileRef.Id)
            {
                return;
            }

            // Cancel the previous file's fetch before replacing its source, then clear ImageSrc so
            // the placeholder shows until the new URL arrives.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            _loadedFileId = FileRef.Id;
            ImageSrc = null;

            // Only images are shown; non-image files never need their bytes read here.
            if (FileRef.MimeType?.StartsWith("image/") != true)
            {
                return;
            }

            // Captured copy, so the background work keeps using this file even if the parameter is
            // reassigned meanwhile.
            var fileRef = FileRef;
            _ = Task.Run(async () =>
            {
                var src = await MediaUrls.GetOrCreateUrl(fileRef.Id, fileRef.MimeType, () => MeasurementService.LoadFile(fileRef.Id));
                if (ct.IsCancellationRequested || src == null)
                {
                    return;
                }

                // The fetch ran on the thread pool, so the state change is marshalled onto the
                // renderer. The token is checked again there because cancellation can happen
                // between the two checks.
                await InvokeAsync(() =>
                {
                    if (ct.IsCancellationRequested)
                    {
                        return;
                    }

                    ImageSrc = src;
                    StateHasChanged();
                });
            }, ct);
        }

        public void Dispose()
        {
            // Cancelling keeps a pending result from being applied after disposal, and nulling the
            // field makes a repeated Dispose do nothing.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
        }
    }
}
