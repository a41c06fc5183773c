using PdfExport.Helpers;
using PdfExport.Views;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace PdfExport.Pages;

public static class CoverPage
{
	/// <summary>
	/// Logo and title of the cover (when given), then one label line per general-information property.
	/// </summary>
	public static void Render(IContainer container, IReadOnlyList<CoverProperty> properties, PdfCover? cover)
	{
		container.Column(column =>
		{
			if (cover?.Logo is { Length: > 0 } logo)
			{
				column.Item().Width(150).Image(logo);
			}
			if (cover is not null)
			{
				column.Item().PaddingVertical(10).Text(cover.Title).FontSize(20).Bold();
			}
			foreach (var property in properties)
			{
				column.Item().Label(property.Label, property.Value);
			}
		});
	}
}
