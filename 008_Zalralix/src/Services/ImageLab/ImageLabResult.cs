using Zalralix.ImageLab;

namespace Zalralix.Services.ImageLab;

/// <summary>One executed node within a ImageLab run.</summary>
public sealed record ImageLabStageResult(
	string StepInstanceId,
	string StepName,
	byte[]? PreviewPng,
	int ImageWidth,
	int ImageHeight,
	IReadOnlyList<ImageLabMetric> Metrics,
	IReadOnlyList<ImageLabOverlay> Overlays,
	IReadOnlyList<string> Warnings,
	IReadOnlyList<ImageLabHistogram> Histograms,
	LayerStack? Stack,
	TimeSpan Duration,
	string? Error = null)
{
	/// <summary>The text results the step reported.</summary>
	public IReadOnlyList<ImageLabText> Texts { get; init; } = [];

	/// <summary>The images the step kept as results of their own.</summary>
	public IReadOnlyList<ImageLabSavedImage> SavedImages { get; init; } = [];

	/// <summary>True when the node produced a stack that downstream nodes can consume.</summary>
	public bool HasLayers => Stack is not null;
}

/// <summary>The outcome of running a ImageLab pipeline against an image.</summary>
public sealed record ImageLabRunResult(
	IReadOnlyList<ImageLabStageResult> Stages,
	LayerStack? FinalStack,
	string? MemoryNote = null)
{
	/// <summary>The flattened pass-through image of the final stack, used to preview the run result.</summary>
	public ImageLayer? ResultImage => LayerImaging.Result(FinalStack);
}
