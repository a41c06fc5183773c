/*
 * Shows a spectral image for a measurement and lets the user click a pixel to chart that pixel's
 * spectrum. When a new measurement identifier arrives, it resolves a URL for the image file, loads
 * the preview cube file and decodes it on a worker thread. It then selects the centre pixel. A
 * click is mapped from the image's rendered size, which a lazily imported JavaScript module
 * reports, onto cube pixel coordinates, and then goes through the same selection path. `_loadedId`
 * is checked after every await so that results from a superseded load never overwrite the current
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using CorUI.Controls;
using Zalralix.Services;
using Jalsavo.AppearanceElements.Porters;
using Jalsavo.AppearanceElements.Porters.Devices.Envi;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Vizor.ECharts;
using InfiniLore.Lucide;

namespace Zalralix.Components
{
    public partial class SpectralImageSection : ComponentBase, IAsyncDisposable
    {
        ElementReference _image;
        IJSObjectReference _module;
        SpectralPreviewCube _cube;
        /// <summary>
        /// Identifier of the most recently started load; each await in the loading code is followed
        /// by a comparison against it.
        /// </summary>
        string _loadedId;
        int _version;

        [Parameter] public CompactMeasurement? Measurement { get; set; }
        [Inject] IStringLocalizer<Global> L { get; set; }
        [Inject] IMeasurementService MeasurementService { get; set; }
        [Inject] IMediaUrlService MediaUrls { get; set; }
        [Inject] IJSRuntime Js { get; set; }

        string ImageSrc { get; set; }
        string Error { get; set; }
        IReadOnlyList<GraphCoord> Line { get; set; }
        ChartOptions Options { get; set; }
        (double X, double Y)? Marker { get; set; }
        (double L, double A, double B)? PickedLab { get; set; }
        string PickedLabel { get; set; } = "";
        string Swatch { get; set; } = "transparent";

        /// <summary>
        /// Only the preview cube is checked here, so a measurement can be offered and still end in
        /// the "no spectral image" error if its image file is missing.
        /// </summary>
        public static bool Offers(CompactMeasurement measurement)
            => PreviewFile(measurement) is not null;

        /// <summary>
        /// Takes the first file of the first collection whose source id matches; yields null when
        /// the measurement, its file list or a matching collection is absent.
        /// </summary>
        static FileReference PreviewFile(CompactMeasurement measurement)
            => measurement?.Files?.FirstOrDefault(collection => collection.SourceId == "HSI_PREVIEW_CUBE")?.Files.FirstOrDefault();

        static FileReference ImageFile(CompactMeasurement measurement)
            => measurement?.Files?.FirstOrDefault(collection => collection.SourceId == "HSI_IMAGE")?.Files.FirstOrDefault();

        protected override async Task OnParametersSetAsync()
        {
            // An unchanged identifier skips the reload, so repeated parameter sets do not refetch;
            // a null identifier leaves whatever is already shown.
            if (Measurement?.Identifier is null || Measurement.Identifier == _loadedId)
            {
                return;
            }
            // Recorded before the first await so that a newer call immediately supersedes this
            // one; `loadingId` keeps this call's own id for the later checks.
            _loadedId = Measurement.Identifier;
            var loadingId = _loadedId;
            // Clears the previous measurement's picture, spectrum and error so they are not shown
            // while the new files load.
            _cube = null;
            Line = null;
            Marker = null;
            ImageSrc = null;
            Error = null;

            var preview = PreviewFile(Measurement);
            var image = ImageFile(Measurement);
            if (preview is null || image is null)
            {
                Error = L["This measurement carries no spectral image."];
                return;
            }
            try
            {
                var src = await MediaUrls.GetOrCreateUrl(image.Id, image.MimeType,
                    () => MeasurementService.LoadFile(image.Id));
                // Another measurement may have started loading during the await; in that case its
                // own call owns the state.
                if (_loadedId != loadingId)
                {
                    return;
                }
                ImageSrc = src;
                var bytes = await MeasurementService.LoadFile(preview.Id);
                // Decoding runs on the thread pool so the cube parse does not block rendering.
                var cube = await Task.Run(() => SpectralPreviewCube.Read(bytes));
                if (_loadedId != loadingId)
                {
                    return;
                }
                _cube = cube;

                // Starts on the centre pixel, e.g. a 100 × 80 cube gives (50, 40).
                Select(_cube.Width / 2, _cube.Height / 2);
            }
            catch (Exception exception)
            {
                // Failures of a superseded load are dropped so they cannot overwrite the newer
                // measurement's view.
                if (_loadedId == loadingId)
                {
                    Error = exception.Message;
                }
            }
        }

        async Task Pick(MouseEventArgs args)
        {
            if (_cube is null)
            {
                return;
            }
            // Imported on the first click and reused afterwards; released in DisposeAsync.
            _module ??= await Js.InvokeAsync<IJSObjectReference>("import", "./_content/Zalralix/Components/SpectralImageSection.razor.js");
            var size = await _module.InvokeAsync<double[]>("size", _image);
            // A zero, missing or malformed size would divide by zero or misplace the pick, so the
            // click is ignored.
            if (size is not {Length: 2} || !(size[0] > 0) || !(size[1] > 0))
            {
                return;
            }
            // Scales the offset by the rendered width: a click at 150 px on a 300 px wide image of
            // a 100 pixel wide cube gives 50; a click at 300 px gives 100, which the clamp turns
            // into 99.
            var x = Math.Clamp((int) (args.OffsetX / size[0] * _cube.Width), 0, _cube.Width - 1);
            var y = Math.Clamp((int) (args.OffsetY / size[1] * _cube.Height), 0, _cube.Height - 1);
            Select(x, y);
        }

        void Select(int x, int y)
        {
            var cube = _cube;
            var values = cube.Spectrum(x, y);
            // Pairs each wavelength with its value as a percentage rounded to three decimals; Zip
            // stops at the shorter sequence.
            Line = cube.Wavelengths.Zip(values, (wavelength, value) => new GraphCoord(wavelength, Math.Round(value * 100, 3)))
                .ToList();
            Options = SpectrumData.Chart(Line, null, "#6699cc", L["Spectrum"].Value, L["Wavelength [nm]"].Value, L["Reflectance [%]"].Value);
            _version++;

            // Marker is the pixel centre as a percentage of the image, e.g. x 50 of 100 gives 50.5
            // %.
            Marker = ((x + 0.5) / cube.Width * 100, (y + 0.5) / cube.Height * 100);
            // Row-major index; Rgb and Lab hold three interleaved values per pixel.
            var pixel = y * cube.Width + x;
            Swatch = $"rgb({cube.Rgb[pixel * 3]}, {cube.Rgb[pixel * 3 + 1]}, {cube.Rgb[pixel * 3 + 2]})";
            // A non-finite L component marks a pixel without a colour value, so no Lab reading is
            // shown.
            PickedLab = float.IsFinite(cube.Lab[pixel * 3])
                ? (cube.Lab[pixel * 3], cube.Lab[pixel * 3 + 1], cube.Lab[pixel * 3 + 2])
                : ((double, double, double)?) null;
            // Converts back to source-image pixels: with binning 4, cube x 50 is reported as x
            // 200.
            PickedLabel = $"x {x * cube.Binning}, y {y * cube.Binning} ({cube.Binning} × {cube.Binning} px)";
        }

        public async ValueTask DisposeAsync()
        {
            try
            {
                if (_module is not null)
                {
                    await _module.DisposeAsync();
                }
            }
            catch (JSDisconnectedException)
            {
            }
        }
    }
}
