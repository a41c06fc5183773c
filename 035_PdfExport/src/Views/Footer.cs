/*
 * Draws the page footer as three equal-width parts: a linked logo on the left, centred text, and
 * the page counter on the right.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace PdfExport.Views;

public static class Footer
{
	public static void Render(IContainer container, PdfFooter footerOptions)
	{
		container.Row(row =>
		{
			row.RelativeItem()
				.AlignLeft()
				.Width(100)
				.Hyperlink(footerOptions.LogoLink)
				.Image(footerOptions.Logo);
			row.RelativeItem().AlignCenter().Text(footerOptions.Text);
			row.RelativeItem().AlignRight().Text(text =>
			{
				// Renders as "current/total", e.g. "3/12".
				text.CurrentPageNumber();
				text.Span("/");
				text.TotalPages();
			});
		});
	}
}
