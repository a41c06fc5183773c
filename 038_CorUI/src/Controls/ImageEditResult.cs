namespace CorUI.Controls;

/// <summary>Result of editing an image: the annotations as JSON and the URL of the rendered image.</summary>
public sealed record ImageEditResult( string AnnotationsJson, string RenderedUrl );
