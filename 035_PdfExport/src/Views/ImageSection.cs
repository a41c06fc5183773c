/*
 * Puts image files from the measurement into a three-column grid of captioned tiles, then adds any
 * generated images after them. Configured images are matched by name among File-type components
 * and kept only when their MIME type allows an image. Each can have a surface image drawn behind
 * it. The running count is passed to AddCell to choose each tile's padding.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Jalsavo.DataVault.Entities.Business.Measurements;
using PdfExport.Helpers;

namespace PdfExport.Views;

public static class ImageSection
{
	/// <summary>
	/// Upper bound in points for image width and height, and the fixed height of each tile's image
	/// area.
	/// </summary>
	private const float MaxSize = 177;

	public static void Compose(ColumnDescriptor container, MeasurementComponent measurementComponent, PdfConfig options, IReadOnlyList<PdfGeneratedImage>? generatedImages = null)
	{
		container.Item()
			.Table(table =>
			{
				table.ColumnsDefinition(handler =>
				{
					handler.RelativeColumn();
					handler.RelativeColumn();
					handler.RelativeColumn();
				});
				var count = 0;
				var measurementComponents = measurementComponent.GetAllWithType(MeasurementTypes.File).ToList();
				foreach (var metric in options.Images)
				{
					var component = measurementComponents.FirstOrDefault(fileComponent => fileComponent.Name == metric.Identifier);
					if (component == null)
					{
						continue;
					}
					if (component.Data is FileBinaryData fileData)
					{
						// A null MimeType does not match here, so such data is still drawn; only a
						// non-image type is skipped.
						if (fileData.MimeType?.StartsWith("image/") == false)
						{
							continue;
						}
						AddCell(table, count, metric.Name, content =>
						{
							content.Layers(layers =>
							{
								if (metric.SurfaceImage != null)
								{
									var surfaceComponent = measurementComponents.FirstOrDefault(fileComponent =>
										fileComponent.Name == metric.SurfaceImage);
									// Unlike the primary image, the surface image needs a non-null
									// MIME type that starts with "image/".
									if (surfaceComponent?.Data is FileBinaryData
									    {
										    MimeType: { } mimetype
									    } surfaceData && mimetype.StartsWith("image/"))
									{
										// Declared before the primary layer, so it is drawn
										// beneath the main image.
										layers.Layer()
											.AlignMiddle()
											.AlignCenter()
											.MaxHeight(MaxSize)
											.MaxWidth(MaxSize)
											.Image(surfaceData.BinaryData)
											.WithCompressionQuality(options.ImageCompressionQuality);
									}
								}
								layers.PrimaryLayer()
									.AlignMiddle()
									.AlignCenter()
									.MaxHeight(MaxSize)
									.MaxWidth(MaxSize)
									.Image(fileData.BinaryData)
									.WithCompressionQuality(options.ImageCompressionQuality);
							});
						});
					}
					count++;
				}

				foreach (var image in generatedImages ?? [])
				{
					// Null or empty image data gets no tile and does not advance the count.
					if (image.ImageData is not { Length: > 0 })
					{
						continue;
					}
					AddCell(table, count, image.Name, content =>
					{
						content.AlignMiddle()
							.AlignCenter()
							.Image(image.ImageData)
							.FitArea()
							.WithCompressionQuality(options.ImageCompressionQuality);
					});
					count++;
				}
			});
	}

	/// <summary>
	/// Cells have no explicit position, so the table fills the three columns left to right and
	/// wraps to a new row.
	/// </summary>
	private static void AddCell(TableDescriptor table, int count, string name, Action<IContainer> content)
	{
		// Odd counts get 3 points of side padding and even ones none. ShowEntire keeps a tile from
		// being split across pages.
		table.Cell().PaddingHorizontal(count % 2 is not 0 ? 3 : 0).PaddingVertical(3).ShowEntire().Border(1)
			.BorderColor(Colors.Grey.Lighten2)
			.Column(decoration =>
			{
				decoration.Item().ExtendHorizontal().Background(Colors.Grey.Lighten5).BorderColor(Colors.Grey.Lighten2).Padding(1).BorderBottom(1)
					.BorderColor(Colors.Grey.Lighten2).PaddingLeft(5).Column(headerColumn =>
					{
						headerColumn.Item().PaddingBottom(3).Text(name);
					});
				// The content area's height is fixed at MaxSize, so tiles in a row line up
				// whatever the image size.
				content(decoration.Item().Height(MaxSize));
			});
	}
}
