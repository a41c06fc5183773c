/*
 * Lays out one measurement in a single column: a numbered heading, five label lines from the meta
 * data, a spacer, then the metric table and the images. DataTable and ImageSection draw into that
 * same column.
 */
using Jalsavo.DataVault.Entities.Business.Tuples;
using PdfExport.Views;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace PdfExport.Pages;

public static class MeasurementPage
{
	/// <summary>
	/// One measurement: a numbered heading, its identifying meta data, the metric table and the images.
	/// </summary>
	public static void Compose(IContainer container, uint index, MeasurementComponentMetaTuple measurement, PdfConfig options, IReadOnlyList<PdfGeneratedImage> generatedImages)
	{
		var meta = measurement.Meta;
		container.Column(column =>
		{
			// The heading falls back from the meta name to the component name to the source
			// identifier. With index 3 and only a component name "Sample", it reads "3. Sample".
			column.Item().PaddingBottom(5).Text($"{index}. {meta.Name ?? measurement.Component.Name ?? meta.SourceIdentifier}").FontSize(14).Bold();
			column.Item().Label("Identifier", meta.SourceIdentifier ?? "");
			column.Item().Label("Time", meta.SourceTimestamp?.ToString("yyyy-MM-dd HH:mm:ss") ?? "");
			column.Item().Label("Project", meta.Project ?? "");
			column.Item().Label("Batch", meta.Batch ?? "");
			column.Item().Label("Comments", meta.Comments ?? "");
			column.Item().PaddingTop(5);
			DataTable.Compose(column, measurement.Component, options);
			ImageSection.Compose(column, measurement.Component, options, generatedImages);
		});
	}
}
