/*
 * Event callbacks and small render fragments for the image lab page. Input handlers either write
 * straight into editable state (the reference set being edited, reference samples, calibration
 * profiles, pipeline steps) or pass the call on to page methods such as MergeLayers, MoveStep,
 * SaveCalibrationProfile and RunPipeline. Each dropdown has an item template and a value template
 * that render the same label, so an open list and the chosen value read alike. Numeric text inputs
 * go through the ParseDouble, ParseNullableDouble and ParseNullableInt helpers. For the
 * non-nullable fields, the current value is passed in as the fallback.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Zalralix.Components;
using Zalralix.ImageLab;
using Zalralix.Services.ImageLab;
using Zalralix.Services.ImageLab.Projects;
using Zalralix.Services.ImageLab.Steps;
using Jalsavo.DataVault.Entities.Business.ImageLab;
using Jalsavo.SolneLia.Business.Particles;
using Jalsavo.SolneLia.Entities;
using Zalralix.Services.Analysis;

namespace Zalralix.Pages;

public partial class ImageLab : ZalralixWindow, IAsyncDisposable
{
    private Task OnAutoReloadChanged(bool value)
    {
		// The task from StepProjects is returned rather than discarded, so the toggle's handler
		// completes only when the setting has been applied.
		return StepProjects.SetAutoReload(value);
	}

    private void OnEditingSetNameChanged(ChangeEventArgs e)
    {
		// A null event value keeps the existing name. An empty string is not null, so clearing the
		// box stores "".
		_editingSet.Name = e.Value?.ToString() ?? _editingSet.Name;
	}

    private void OnEditingSetModeChanged(Jalsavo.DataVault.Entities.Business.ImageLab.ReferenceSetMode value)
    {
		_editingSet.Mode = value;
	}

    private RenderFragment ReferenceSetModeItemTemplate(Jalsavo.DataVault.Entities.Business.ImageLab.ReferenceSetMode context) => __builder =>
    {
        // Render tree sequence numbers must stay fixed for each call site so Blazor can diff
        // renders. That is why the item and value templates use different constants even though
        // they emit the same label.
        __builder.AddContent(557, ReferenceSetModeLabel(context));
    }
    ;

    private RenderFragment ReferenceSetModeValueTemplate(Jalsavo.DataVault.Entities.Business.ImageLab.ReferenceSetMode context) => __builder =>
    {
        __builder.AddContent(559, ReferenceSetModeLabel(context));
    }
    ;

    private void OnEditingSetModalityChanged(Jalsavo.DataVault.Entities.Business.ImageLab.ImagingModality value)
    {
		_editingSet.Modality = value;
	}

    private RenderFragment ModalityItemTemplate(Jalsavo.DataVault.Entities.Business.ImageLab.ImagingModality context) => __builder =>
    {
        __builder.AddContent(576, ModalityLabel(context));
    }
    ;

    private RenderFragment ModalityValueTemplate(Jalsavo.DataVault.Entities.Business.ImageLab.ImagingModality context) => __builder =>
    {
        __builder.AddContent(578, ModalityLabel(context));
    }
    ;

    private void ToggleScriptAiAssist()
    {
		_scriptAiAssistOpen = !_scriptAiAssistOpen;
	}

    private void OnScriptDraftChanged(string code)
    {
		_scriptDraft = code;
	}

    private RenderFragment AddStepItemTemplate(string context) => __builder =>
    {
        // The add-step list mixes category headers and step type ids. An entry that starts with
        // CategoryHeaderPrefix becomes a header: the prefix is cut off and the rest is used as a
        // localization key, so prefix + "Filters" renders L["Filters"].
        if (context.StartsWith(CategoryHeaderPrefix))
        {
            __builder.OpenElement(1117, "span");
            __builder.AddAttribute(1118, "class", "add-step-header");
            // This attribute is the scope marker that Blazor CSS isolation matches, so the
            // component's scoped styles apply to these spans.
            __builder.AddAttribute(1119, "b-ckmgkzbfyy");
            __builder.AddContent(1120, L[context.Substring(CategoryHeaderPrefix.Length)]);
            __builder.CloseElement();
        }
        else
        {
            // Any entry without the prefix is treated as a step type id and shown as its icon plus
            // its localized display name.
            __builder.OpenElement(1121, "span");
            __builder.AddAttribute(1122, "class", "add-step-item");
            __builder.AddAttribute(1123, "b-ckmgkzbfyy");
            __builder.OpenComponent<InfiniLore.Lucide.LucideIcon>(1124);
            __builder.AddComponentParameter(1125, "Name", StepTypeIcon(context));
            __builder.AddComponentParameter(1126, "Size", 14);
            __builder.CloseComponent();
            // The whitespace markup keeps a visible gap between the icon and the text.
            __builder.AddMarkupContent(1127, "\r\n                                            ");
            __builder.AddContent(1128, L[StepTypeName(context)]);
            __builder.CloseElement();
        }
    }
    ;

    private RenderFragment AddStepTriggerTemplate(string context) => __builder =>
    {
        // The trigger ignores the selected value and always shows a plus icon with "Add step".
        __builder.OpenElement(1130, "span");
        __builder.AddAttribute(1131, "class", "add-step-trigger");
        __builder.AddAttribute(1132, "b-ckmgkzbfyy");
        __builder.OpenComponent<InfiniLore.Lucide.LucideIcon>(1133);
        __builder.AddComponentParameter(1134, "Name", "plus");
        __builder.AddComponentParameter(1135, "Size", 15);
        __builder.CloseComponent();
        __builder.AddMarkupContent(1136, "\r\n                                        ");
        __builder.AddContent(1137, L["Add step"]);
        __builder.CloseElement();
    }
    ;

    private void OnRankMetricChanged(string value)
    {
		_rankMetricId = value;
	}

    private RenderFragment RankMetricItemTemplate(string context) => __builder =>
    {
        __builder.AddContent(1398, ColumnLabel(context));
    }
    ;

    private RenderFragment RankMetricValueTemplate(string context) => __builder =>
    {
        __builder.AddContent(1400, ColumnLabel(context));
    }
    ;

    /// <summary>
    /// Warnings are passed in as localization keys. IStringLocalizer returns the key itself when no
    /// translation exists, so an untranslated warning still shows its raw text.
    /// </summary>
    private string LocalizeWarning(string warning) => L[warning];

    private RenderFragment CalibrationItemTemplate(string context) => __builder =>
    {
        __builder.AddContent(1551, CalibrationLabel(context));
    }
    ;

    private RenderFragment CalibrationValueTemplate(string context) => __builder =>
    {
        __builder.AddContent(1553, CalibrationLabel(context));
    }
    ;

    private void OnBackgroundChanged(ViewerBackground value)
    {
		_background = value;
	}

    private RenderFragment BackgroundItemTemplate(ViewerBackground context) => __builder =>
    {
        __builder.AddContent(1572, BackgroundLabel(context));
    }
    ;

    private RenderFragment BackgroundValueTemplate(ViewerBackground context) => __builder =>
    {
        __builder.AddContent(1574, BackgroundLabel(context));
    }
    ;

    private void CaptureViewportRef(ElementReference value)
    {
		_viewportRef = value;
	}

    private Task MergeVisibleLayers()
    {
		// The two merge entry points differ only in the FlattenScope they pass to MergeLayers.
		return MergeLayers(FlattenScope.Visible);
	}

    private Task MergeLayersBelow()
    {
		return MergeLayers(FlattenScope.Below);
	}

    private RenderFragment BlendModeItemTemplate(Zalralix.ImageLab.LayerBlendMode context) => __builder =>
    {
        // The enum member name is used directly as the localization key for each blend mode.
        __builder.AddContent(1816, L[context.ToString()]);
    }
    ;

    private RenderFragment BlendModeValueTemplate(Zalralix.ImageLab.LayerBlendMode context) => __builder =>
    {
        __builder.AddContent(1818, L[context.ToString()]);
    }
    ;

    private RenderFragment GradeItemTemplate(string context) => __builder =>
    {
        __builder.AddContent(1834, GradeLabel(context));
    }
    ;

    private RenderFragment GradeValueTemplate(string context) => __builder =>
    {
        __builder.AddContent(1836, GradeLabel(context));
    }
    ;

    /// <summary>
    /// Holds the two endpoints of a line. Being a record, two lines with the same four coordinates
    /// compare equal.
    /// </summary>
    private sealed record MeasureLine(double X1, double Y1, double X2, double Y2);

    private static string MetricColumnId(ImageLabMetric column)
    {
		return column.Id;
	}

    private static bool IsLayerVisible(ImageLayer layer)
    {
		return layer.Display.Visible;
	}

    private static bool HasReferences(ReferenceSet set)
    {
		// True only when the set holds at least one reference.
		return set.References.Count > 0;
	}

    private static (ImageLabMetric Metric, int Index) MetricWithIndex(ImageLabMetric metric, int index)
    {
		// Returns a named tuple, so callers read .Metric and .Index instead of Item1 and Item2.
		return (metric, index);
	}

    private static bool MatchesMetric(ReferenceFeatureWeight weight, string metricId)
    {
		// String == is an ordinal, case-sensitive comparison, so ids that differ only in case do
		// not match.
		return weight.MetricId == metricId;
	}

    private async Task<LayerStack> LoadLayerStack(string path, CancellationToken token)
	{
		// The token is passed on to the loader, so cancelling it can stop a load that is in
		// progress.
		return await _loader.LoadFile(path, token);
	}

    private void OnEditReferenceSetClicked(ReferenceSet set)
    {
		EditReferenceSet(set);
	}

    private Task OnDeleteReferenceSetClicked(ReferenceSet set)
    {
		return DeleteReferenceSet(set);
	}

    private void OnUseTemplateClicked(ReferenceSet template)
    {
		UseTemplate(template);
	}

    private void OnReferenceLabelChanged(ReferenceSample reference, ChangeEventArgs e)
    {
		// As with the set name, a null event value leaves the label unchanged.
		reference.Label = e.Value?.ToString() ?? reference.Label;
	}

    private void OnReferenceTypeChanged(ReferenceSample reference, ChangeEventArgs e)
    {
		// Unlike the label, a null value here clears the type.
		reference.Type = e.Value?.ToString();
	}

    private void OnReferenceOrdinalChanged(ReferenceSample reference, ChangeEventArgs e)
    {
		// The ordinal and both size bounds store whatever ParseNullableDouble returns, so these
		// fields can be cleared rather than always keeping their old value.
		reference.OrdinalIndex = ParseNullableDouble(e);
	}

    private void OnReferenceSizeMinChanged(ReferenceSample reference, ChangeEventArgs e)
    {
		reference.SizeRangeMinUm = ParseNullableDouble(e);
	}

    private void OnReferenceSizeMaxChanged(ReferenceSample reference, ChangeEventArgs e)
    {
		reference.SizeRangeMaxUm = ParseNullableDouble(e);
	}

    private void OnCaptureReferenceFeatures(ReferenceSample reference)
    {
		CaptureFeaturesInto(reference);
	}

    private void OnRemoveReferenceClicked(ReferenceSample reference)
    {
		RemoveReference(reference);
	}

    private void OnWeightChanged(string metricId, ChangeEventArgs e)
    {
		// WeightFor(metricId) is read before SetWeightFor writes, so the current weight serves as
		// ParseDouble's fallback.
		SetWeightFor(metricId, ParseDouble(e, WeightFor(metricId)));
	}

    private void OnProfileNameChanged(CalibrationProfile profile, ChangeEventArgs e)
    {
		profile.Name = e.Value?.ToString() ?? profile.Name;
	}

    private void OnProfileScaleChanged(CalibrationProfile profile, ChangeEventArgs e)
    {
		// The current scale is passed as the fallback, so the profile's MicrometersPerPixel always
		// gets a value, never null.
		profile.MicrometersPerPixel = ParseDouble(e, profile.MicrometersPerPixel);
	}

    private void OnProfileMatchWidthChanged(CalibrationProfile profile, ChangeEventArgs e)
    {
		profile.MatchWidth = ParseNullableInt(e);
	}

    private void OnProfileMatchHeightChanged(CalibrationProfile profile, ChangeEventArgs e)
    {
		profile.MatchHeight = ParseNullableInt(e);
	}

    private void MatchProfileToImage(CalibrationProfile profile)
    {
		// Copies the loaded image's pixel size into the profile's match fields. _image must
		// already be set when this runs.
		profile.MatchWidth = _image.Width;
		profile.MatchHeight = _image.Height;
	}

    private Task OnSaveProfileClicked(CalibrationProfile profile)
    {
		return SaveCalibrationProfile(profile);
	}

    private Task OnDeleteProfileClicked(CalibrationProfile profile)
    {
		return DeleteCalibrationProfile(profile);
	}

    private void OnStepSelected(ImageLabStep step)
    {
		// Selection goes by the step's InstanceId rather than the object, so it names this
		// particular step in the pipeline.
		SelectStage(step.InstanceId);
	}

    private Task OnMoveStepUp(ImageLabStep step)
    {
		// Up passes a delta of -1 and down passes +1. What happens at either end of the list is
		// left to MoveStep.
		return MoveStep(step, -1);
	}

    private Task OnMoveStepDown(ImageLabStep step)
    {
		return MoveStep(step, 1);
	}

    private async Task OnStepEnabledChanged(ImageLabStep step, bool value)
    {
		// The flag is set before RunPipeline is awaited, so the rerun sees the new enabled state.
		step.Enabled = value;
		await RunPipeline();
	}

    private Task OnRemoveStepClicked(ImageLabStep step)
    {
		return RemoveStep(step);
	}
}
