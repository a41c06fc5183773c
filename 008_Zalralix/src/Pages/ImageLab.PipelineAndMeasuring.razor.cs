/*
 * Runs the image-processing pipeline for the lab page and handles the viewer's measure and
 * colour-pick modes. RunPipeline cancels any earlier run and passes a snapshot of the steps to
 * Runner. It then stores the stages, the memory note and PNG data URLs for previews. The viewer
 * script calls OnMeasurePoint and OnImagePicked back into this component, and the setPick and
 * setMeasure calls keep the script's mode in step with the fields here. Colour picks, project
 * rebinds and calibration changes all end by rerunning the pipeline.
 */
using CorUI.Services.Alert;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Zalralix.ImageLab;
using Zalralix.Services.ImageLab;
using Zalralix.Services.ImageLab.Projects;
using Zalralix.Services.ImageLab.Steps;
using System.Globalization;
using System.Net;
using System.Text.Json;

namespace Zalralix.Pages
{
    public partial class ImageLab : ZalralixWindow, IAsyncDisposable
    {
        private async Task RunPipeline()
        {
            if (_image == null) return;
            // Cancelling the previous source makes any run still awaiting Runner drop its result
            // when it resumes.
            _runCancellation?.Cancel();
                _runCancellation = new CancellationTokenSource();
            var token = _runCancellation.Token;
            _running = true;
            try
            {
                // The copy keeps the list being run fixed even if the user edits steps during the
                // await.
                var steps = _steps.ToList();
                var result = await Runner.Run(_image, steps, token);
                // A newer run or disposal has cancelled this one, so its stages must not overwrite
                // fresher state.
                if (token.IsCancellationRequested) return;

                _stages = result.Stages.ToList();
                _memoryNote = result.MemoryNote;
                // Clearing first drops previews of steps that no longer exist, since URLs are
                // keyed by StepInstanceId.
                _stagePreviewUrls.Clear();
                ApplyLayerPreferences();
                foreach (var stage in _stages)
                {
                    _stagePreviewUrls[stage.StepInstanceId] = $"data:image/png;base64,{Convert.ToBase64String(stage.PreviewPng)}";
                }
                // When the selected stage is gone, for example after its step was removed, the
                // selection falls back to the last stage.
                if (_stages.All(stage => stage.StepInstanceId != _selectedStageId))
                    _selectedStageId = _stages.Last().StepInstanceId;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                await AlertService.ShowError(L["Image Lab"], ex.Message);
            }
            finally
            {
                // Only the run whose token is current clears the busy flag, so an older run
                // finishing late cannot hide a newer run's progress.
                if (token == _runCancellation!.Token)
                    _running = false;
                StateHasChanged();
            }
        }

        private async Task ResetView()
        {
            if (_viewer != null) await _viewer.InvokeVoidAsync("reset");
        }

        private async Task TogglePick(ParticleColorClass target)
        {
            // Clicking the same colour class a second time turns picking off; the comparison is by
            // reference.
            _pickTarget = ReferenceEquals(_pickTarget, target) ? null : target;
            // Picking and measuring share the viewer's clicks, so starting a pick ends measuring.
            if (_pickTarget != null && _measuring)
                await SetMeasuring(false);
            if (_viewer != null)
                await _viewer.InvokeVoidAsync("setPick", _pickTarget != null);
        }

        private Task ToggleMeasure() => SetMeasuring(!_measuring);

        private async Task SetMeasuring(bool measuring)
        {
            _measuring = measuring;
            // Any mode change discards a half-drawn line whose start point was already placed.
            _measureStart = null;
            if (measuring && _pickTarget != null)
            {
                _pickTarget = null;
                if (_viewer != null) await _viewer.InvokeVoidAsync("setPick", false);
            }

            if (_viewer != null) await _viewer.InvokeVoidAsync("setMeasure", measuring);
        }

        [JSInvokable]
        public Task OnMeasurePoint(double relativeX, double relativeY) => InvokeAsync(() =>
        {
            // Points are fractions of the image size, clamped to 0..1 so they stay valid whatever
            // the displayed scale.
            var point = (Math.Clamp(relativeX, 0.0, 1.0), Math.Clamp(relativeY, 0.0, 1.0));
            // The first click stores a start point and the second completes a line, so clicks
            // alternate between opening and closing a segment.
            if (_measureStart is (double startX, double startY))
            {
                _measureLines.Add(new MeasureLine(startX, startY, point.Item1, point.Item2));
                _measureStart = null;
            }
            else
            {
                _measureStart = point;
            }

            StateHasChanged();
        });

        private void RemoveMeasurement(int index)
        {
            if (index >= 0 && index < _measureLines.Count)
                _measureLines.RemoveAt(index);
        }

        private void ClearMeasurements()
        {
            _measureLines.Clear();
            _measureStart = null;
        }

        /// <summary>
        /// A selected calibration applies one scale to both axes. Otherwise a positive per-axis
        /// scale from the source is used. Null makes labels fall back to pixels.
        /// </summary>
        private (double X, double Y)? MeasureScaleMillimetersPerPixel()
        {
            if (SelectedMillimetersPerPixel() is double scale && scale > 0)
                return (scale, scale);
            if (_sourceMillimetersPerPixelX is double x && x > 0 &&
                _sourceMillimetersPerPixelY is double y && y > 0)
                return (x, y);
            return null;
        }

        private string MeasureLabel(MeasureLine line)
        {
            if (_image == null) return "";
            // Example: from (0.1, 0.2) to (0.4, 0.6) on a 1000×500 image gives dx 300 px and dy
            // 200 px. At 0.01 mm/px that is sqrt(3² + 2²) ≈ 3.61 mm. With no scale it is sqrt(300²
            // + 200²) ≈ 360.6 px.
            var dxPx = (line.X2 - line.X1) * _image.Width;
            var dyPx = (line.Y2 - line.Y1) * _image.Height;
            if (MeasureScaleMillimetersPerPixel() is var (scaleX, scaleY))
            {
                var mm = Math.Sqrt(Math.Pow(dxPx * scaleX, 2) + Math.Pow(dyPx * scaleY, 2));
                // Lengths under 1 mm switch to whole micrometres. Under 10 mm they get two
                // decimals, and longer ones get one.
                if (mm < 1) return (mm * 1000).ToString("0", CultureInfo.CurrentCulture) + " µm";
                if (mm < 10) return mm.ToString("0.00", CultureInfo.CurrentCulture) + " mm";
                return mm.ToString("0.0", CultureInfo.CurrentCulture) + " mm";
            }
            var pixels = Math.Sqrt(dxPx * dxPx + dyPx * dyPx);
            return pixels.ToString("0.#", CultureInfo.CurrentCulture) + " px";
        }

        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator in SVG attributes whatever the UI
        /// culture.
        /// </summary>
        private static string Svg(double value) =>
            value.ToString("0.##", CultureInfo.InvariantCulture);

        private MarkupString MeasureText(MeasureLine line, int width, int height, double fontSize)
        {
            var x = Svg((line.X1 + line.X2) / 2 * width);
            // The label sits at the line's midpoint, raised by 0.4 of the font size so it clears
            // the stroke.
            var y = Svg((line.Y1 + line.Y2) / 2 * height - fontSize * 0.4);
            // The label is encoded because it is placed into raw markup.
            var text = WebUtility.HtmlEncode(MeasureLabel(line));
            return new MarkupString($"<text x=\"{x}\" y=\"{y}\" font-size=\"{Svg(fontSize)}\">{text}</text>");
        }

        [JSInvokable]
        public async Task OnImagePicked(double relativeX, double relativeY)
        {
            if (_pickTarget == null || _image == null) return;
            var image = _image;
            // Clamping to Width - 1 keeps a click at the far edge (relative 1.0) inside the image.
            var px = Math.Clamp((int)(relativeX * image.Width), 0, image.Width - 1);
            var py = Math.Clamp((int)(relativeY * image.Height), 0, image.Height - 1);
            var rgba = LayerImaging.Compose(image);
            // The composed buffer is read as four bytes per pixel, row by row, with red, green and
            // blue first.
            var index = (py * image.Width + px) * 4;
            var (hue, saturation, value) = RgbToOpenCvHsv(rgba[index], rgba[index + 1], rgba[index + 2]);
            // Hue uses the 0..179 scale with a ±10 window that wraps. A hue of 5 gives min 175 and
            // max 15, so min exceeds max when the window crosses zero.
            _pickTarget.HueMin = (hue - 10 + 180) % 180;
            _pickTarget.HueMax = (hue + 10) % 180;
            // Saturation and value get a ±60 window clipped to 0..255.
            _pickTarget.SaturationMin = Math.Max(0, saturation - 60);
            _pickTarget.SaturationMax = Math.Min(255, saturation + 60);
            _pickTarget.ValueMin = Math.Max(0, value - 60);
            _pickTarget.ValueMax = Math.Min(255, value + 60);
            _pickTarget = null;
            if (_viewer != null) await _viewer.InvokeVoidAsync("setPick", false);
            await InvokeAsync(async () =>
            {
                await RunPipeline();
                StateHasChanged();
            });
        }

        /// <summary>
        /// Hue is computed in degrees and halved to the OpenCV range, saturation is scaled to
        /// 0..255, and value is the largest channel. For example, pure red (255, 0, 0) gives (0,
        /// 255, 255).
        /// </summary>
        private static (int Hue, int Saturation, int Value) RgbToOpenCvHsv(byte red, byte green, byte blue)
        {
            var max = Math.Max(red, Math.Max(green, blue));
            var min = Math.Min(red, Math.Min(green, blue));
            var chroma = max - min;
            double hue = 0;
            if (chroma > 0)
            {
                if (max == red) hue = 60.0 * (green - blue) / chroma;
                else if (max == green) hue = 120.0 + 60.0 * (blue - red) / chroma;
                else hue = 240.0 + 60.0 * (red - green) / chroma;
            }

            if (hue < 0) hue += 360.0;
            // Black has max 0, so saturation is set to 0 instead of dividing by zero.
            var saturation = max == 0 ? 0 : (int)Math.Round(255.0 * chroma / max);
            return ((int)Math.Round(hue / 2.0), saturation, max);
        }

        /// <summary>
        /// Input helpers return the fallback, or null, for empty or unparsable values. Integers
        /// parse in the current culture; doubles parse with the invariant culture.
        /// </summary>
        private static int ParseInt(ChangeEventArgs args, int fallback) =>
            int.TryParse(args.Value?.ToString(), out var value) ? value : fallback;

        private static double ParseDouble(ChangeEventArgs args, double fallback) =>
            double.TryParse(args.Value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback;

        private static double? ParseNullableDouble(ChangeEventArgs args) =>
            double.TryParse(args.Value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;

        private static int? ParseNullableInt(ChangeEventArgs args) =>
            int.TryParse(args.Value?.ToString(), out var value) ? value : null;

        /// <summary>
        /// Events can arrive off the renderer's context, so rendering is marshalled through
        /// InvokeAsync.
        /// </summary>
        private void OnCompilingChanged() => InvokeAsync(StateHasChanged);

        private void OnProjectsChanged() => InvokeAsync(async () =>
        {
            // Rebind returns a map from old to new step ids; an empty map means no step changed,
            // so only a rerender is needed.
            var remap = ProjectStepRebinder.Rebind(_steps, Registry);
            if (remap.Count == 0)
            {
                StateHasChanged();
                return;
            }
            // This keeps the selection on the same logical step after its id changes.
            if (_selectedStageId != null && remap.TryGetValue(_selectedStageId, out var newId))
                _selectedStageId = newId;
            await RunPipeline();
        });

        public async ValueTask DisposeAsync()
        {
            StepProjects.Changed -= OnProjectsChanged;
            StepProjects.CompilingChanged -= OnCompilingChanged;
            Sessions.Unregister(this);
            _runCancellation?.Cancel();
            try
            {
                if (_viewer != null) await _viewer.DisposeAsync();
                if (_module != null) await _module.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
            }
            _selfRef?.Dispose();
        }
    
		private async System.Threading.Tasks.Task AddCompareFiles()
		{
			var paths = await FilePicker.PickFilesAsync(new()
			{
				Title = L["Open image file"],
				AllowMultiple = true,
				Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|All files|*.*",
			});
			foreach (var path in paths)
			{
				// Each sample only records how to load its file; the load runs later, when
				// LoadImage is called with a token.
				_compareSamples.Add(new ImageLabCompareSample
				{
					Label = System.IO.Path.GetFileNameWithoutExtension(path),
					LoadImage = async token => await _loader.LoadFile(path, token),
				});
			}
		}

		private async Task OnCalibrationSelected(string? selection)
		{
			// Cancelled, unparsable or non-positive input returns early and keeps the previous
			// selection; the negated comparison also rejects NaN.
			if (selection == CalibrationCustom)
			{
				var input = await AlertService.ShowInput(
					L["Custom calibration"],
					L["Micrometers per pixel"],
					new AlertInputOptions
					{
						DefaultValue = _customMicrometersPerPixel?.ToString("0.####", CultureInfo.InvariantCulture),
						Placeholder = "µm/px",
					});
				if (input is null
					|| !double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
					|| !(value > 0d))
				{
					return;
				}

				_customMicrometersPerPixel = value;
			}

			_calibrationSelection = selection;
			if (_image is not null)
			{
				// The image is given the new scale before rerunning so stages and measure labels
				// use it.
				_image = _image.WithCalibration(SelectedMillimetersPerPixel());
				await RunPipeline();
			}
		}
    }
}
