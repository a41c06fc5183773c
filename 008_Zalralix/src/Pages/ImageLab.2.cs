/*
 * Event handlers for the image lab page that turn user input into state changes and then rerun the
 * image pipeline. Colour threshold and area edits are written into the shared colorClass object,
 * and each edit awaits RunPipeline. Compare images come from a multi-file picker. Most layer,
 * stage, project and package actions forward straight to _imageLab, StepProjects or
 * StepPackageEditing. A calibration change can prompt for a custom scale, and it rebuilds the
 * loaded image only when the prompt succeeds.
 */
using System.Globalization;
using Zalralix.ImageLab;
using Zalralix.Services.ImageLab;
using Zalralix.Services.ImageLab.Projects;
using CorUI.Services.Alert;

namespace Zalralix.Pages;

public partial class ImageLab : ZalralixWindow, System.IAsyncDisposable
{
	/// <summary>
	/// Each threshold handler passes the field's current value to ParseInt or ParseDouble along
	/// with the input, stores the result, and only then reruns the pipeline so the preview reflects
	/// the new range.
	/// </summary>
	private async System.Threading.Tasks.Task CameraHueMax(Microsoft.AspNetCore.Components.ChangeEventArgs e)
	{
		colorClass.HueMax = ParseInt(e, colorClass.HueMax);
		await RunPipeline();
	}
	private async System.Threading.Tasks.Task CameraSatMin(Microsoft.AspNetCore.Components.ChangeEventArgs e)
	{
		colorClass.SaturationMin = ParseInt(e, colorClass.SaturationMin);
		await RunPipeline();
	}
	private async System.Threading.Tasks.Task CameraSatMax(Microsoft.AspNetCore.Components.ChangeEventArgs e)
	{
		colorClass.SaturationMax = ParseInt(e, colorClass.SaturationMax);
		await RunPipeline();
	}

	private async System.Threading.Tasks.Task CameraValueMin(Microsoft.AspNetCore.Components.ChangeEventArgs e)
	{
		colorClass.ValueMin = ParseInt(e, colorClass.ValueMin);
		await RunPipeline();
	}
	private async System.Threading.Tasks.Task CameraValueMax(Microsoft.AspNetCore.Components.ChangeEventArgs e)
	{
		colorClass.ValueMax = ParseInt(e, colorClass.ValueMax);
		await RunPipeline();
	}
	private async System.Threading.Tasks.Task CameraMinArea(Microsoft.AspNetCore.Components.ChangeEventArgs e)
	{
		colorClass.MinAreaPixels = ParseDouble(e, colorClass.MinAreaPixels);
		await RunPipeline();
	}

	private async System.Threading.Tasks.Task CameraMaxArea(Microsoft.AspNetCore.Components.ChangeEventArgs e)
	{
		// Unlike the other bounds, the maximum area is parsed without the current value, so the
		// result can be null.
		colorClass.MaxAreaPixels = ParseNullableDouble(e);
		await RunPipeline();
	}
	private async System.Threading.Tasks.Task AddCompareImages()
	{
		var paths = await FilePicker.PickFilesAsync(new()
		{
			Title = L["Open image file"],
			AllowMultiple = true,
			Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|All files|*.*",
		});
		foreach (var path in paths)
		{
			// Each picked file becomes a sample labelled with its name minus the extension, so
			// leaf.tif gives leaf. LoadImage only captures the path, and the file is read through
			// _loader when the delegate is invoked, not here.
			_compareSamples.Add(new ImageLabCompareSample
			{
				Label = System.IO.Path.GetFileNameWithoutExtension(path),
				LoadImage = async token => await _loader.LoadFile(path, token),
			});
		}
	}

	private void RemoveCompareSample(ImageLabCompareSample sample) => _compareSamples.Remove(sample);
	private void RemoveMeasurement(int index) => _imageLab.RemoveMeasurement(index);
	private void SelectStage(string id) => _imageLab.SelectStage(id);
	private void ToggleLayer(string name) => _imageLab.ToggleLayer(name);
	private void SetActiveLayer(string name) => _imageLab.SetActiveLayer(name);
	private void ToggleResultLayer(string name) => _imageLab.ToggleResultLayer(name);
	private Task RenameLayer(string oldName) => _imageLab.OpenRenameLayerModal(oldName);
	private void MoveLayer(string name, int direction) => _imageLab.MoveLayer(name, direction);
	/// <summary>
	/// The value 100 is handed to ParseDouble with the slider arguments.
	/// </summary>
	private void SetLayerOpacity(string name, Microsoft.AspNetCore.Components.ChangeEventArgs args) => _imageLab.SetLayerOpacity(name, ParseDouble(args, 100d));
	private void SetLayerBlend(string name, LayerBlendMode value) => _imageLab.SetLayerBlend(name, value);
	/// <summary>
	/// Only the histogram's Id is kept, and it selects the tab.
	/// </summary>
	private void SelectHistogramTab(ImageLabHistogram histogram) => _histogramTab = histogram.Id;
	private void OpenProjectInEditor(LoadedStepProject project)
	{
		OpenInEditor(project.Path);
	}
	private Task SetProjectEnabled(LoadedStepProject project, bool enabled)
		=> StepProjects.SetProjectEnabled(project.Path, enabled);
	private Task RemoveProjectDirectory(LoadedStepProject project)
		=> StepPackageEditing.OpenRemoveProjectAsync(project);
	private void OpenPackageInEditor(LoadedStepPackage package)
	{
		OpenInEditor(package.FolderPath);
	}
	private void OpenAlgorithmInEditor(StepDiagnostic diagnostic)
	{
		OpenInEditor(diagnostic.File);
	}
	private Task LoadProjectRecipe(string recipe)
	{
		return StepPackageEditing.OpenRecipeAsync(recipe);
	}
	private Task OpenProjectImage(string image)
	{
		return StepPackageEditing.OpenSampleAsync(image);
	}
	private async Task SetCalibrationSelection(string? selection)
	{
		// Choosing the custom entry asks for micrometres per pixel, prefilled with the last custom
		// value formatted to at most four decimals.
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
			// A cancelled prompt, unparseable text, or a value that is not positive returns before
			// _calibrationSelection changes, so the old selection stays. The negated comparison
			// also rejects NaN, and invariant-culture parsing makes 0,5 fail.
			if (input is null
				|| !double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
				|| !(value > 0d))
			{
				return;
			}

			_customMicrometersPerPixel = value;
		}

		_calibrationSelection = selection;
		// Without a loaded image only the selection is stored. A loaded image is replaced with a
		// copy carrying SelectedMillimetersPerPixel, and then the pipeline reruns.
		if (_image is not null)
		{
			_image = _image.WithCalibration(SelectedMillimetersPerPixel());
			await RunPipeline();
		}
	}
}
