namespace CorUI.Controls;

/// <summary>
/// A single photo in a <see cref="PhotoViewer"/> gallery.
/// </summary>
/// <param name="Id">Unique identifier used to track the item in the virtualized grid.</param>
/// <param name="ThumbnailUrl">URL of the thumbnail shown in the grid and the lightbox.</param>
/// <param name="Width">Optional intrinsic width, used for layout.</param>
/// <param name="Height">Optional intrinsic height, used for layout.</param>
public sealed record PhotoViewerItem(string Id, string ThumbnailUrl, int? Width, int? Height);
