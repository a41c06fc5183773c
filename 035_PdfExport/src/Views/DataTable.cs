/*
 * Lays out configured metrics as a four-column PDF table that holds two label/value pairs per row,
 * with values taken from the measurement's custom-type components. Each metric in options.Metrics
 * is matched to a component by name against its Identifier. Color metrics show a swatch and their
 * RGB and hex values. Other metrics show a formatted value, or " - " when nothing matches.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Jalsavo.DataVault.Entities.Business.Measurements;
using PdfExport.Helpers;

namespace PdfExport.Views;

public static class DataTable
{
	/// <summary>
	/// Shared cell look: light grey border, stretched to the full cell width, a background fill,
	/// small padding, and vertically centred content.
	/// </summary>
	private static IContainer DefaultCellStyle(IContainer container, string backgroundColor)
	{
		IContainer containerHorizontal = container.Border(1).BorderColor(Colors.Grey.Lighten2).ExtendHorizontal();
		return containerHorizontal.Background(backgroundColor).PaddingVertical(2).PaddingHorizontal(5).AlignMiddle();
	}

	private static IContainer HeaderCellStyle(IContainer headerCellContainer)
	{
		return DefaultCellStyle(headerCellContainer, Colors.Grey.Lighten4);
	}

	private static IContainer ValueCellStyle(IContainer cellContainer)
	{
		return DefaultCellStyle(cellContainer, Colors.White);
	}

	public static void Compose(ColumnDescriptor column, MeasurementComponent data, PdfConfig options)
	{
		// When there are no child components, nothing is added to the column, not even an empty
		// table.
		if (data.Components == null)
		{
			return;
		}
		column.Item().Shrink().Table(table =>
		{
			table.ColumnsDefinition(columns =>
			{
				// The 80-point columns hold labels and the relative columns share the rest of the
				// width, so each row has two label/value pairs.
				columns.ConstantColumn(80);
				columns.RelativeColumn();
				columns.ConstantColumn(80);
				columns.RelativeColumn();
			});
			// Despite its name, this is the 1-based table row index; it advances only after the
			// second pair of a row has been placed.
			uint column = 1;
			uint itemsPerRow = 0;
			List<MeasurementComponent> metaValues = data.GetAllWithType(MeasurementTypes.Custom).ToList();
			foreach (var metric in options.Metrics)
			{
				MeasurementComponent? measurementComponent = metaValues.FirstOrDefault(component => component.Name == metric.Identifier);
				// Even-numbered metrics go in columns 1 and 2, odd ones in 3 and 4; e.g. metrics 0
				// and 1 share row 1, and metric 2 starts row 2.
				uint headerCell = itemsPerRow % 2 == 0 ? 1u : 3u;
				uint valueCell = itemsPerRow % 2 == 0 ? 2u : 4u;
				table.Cell().Row(column).Column(headerCell).Element(HeaderCellStyle).AlignRight().Text($"{metric.Name}:").FontSize(9).Bold();
				switch (metric)
				{
					case PdfColorData:
						table.Cell().Row(column).Column(valueCell).AlignLeft().Element(ValueCellStyle).Row(row =>
						{
							// A missing component, or a value that is not a list of exactly three
							// doubles, leaves the styled cell empty.
							if (measurementComponent?.Data?.Value is not List<double> rgbColors || rgbColors.Count != 3)
							{
								return;
							}
							// Convert.ToByte rounds each double to the nearest whole number and
							// throws for values outside 0–255.
							byte red = Convert.ToByte(rgbColors[0]);
							byte green = Convert.ToByte(rgbColors[1]);
							byte blue = Convert.ToByte(rgbColors[2]);
							// Gives uppercase hex, e.g. 255, 128, 0 becomes "FF8000".
							string hexColor = Convert.ToHexString([red, green, blue]);
							row.AutoItem().Width(10).Height(10).Background(QuestPDF.Infrastructure.Color.FromRGB(red, green, blue)).BorderColor(Colors.Grey.Darken2);
							row.AutoItem().Text($" R: {red}; G: {green}; B: {blue}; #{hexColor}");
						});
						break;
					default:
						table.Cell().Row(column).Column(valueCell).AlignLeft().Element(ValueCellStyle)
							.Text(measurementComponent?.Data?.Value.ToFormattedString(metric.Unit, metric.Index) ?? " - ")
							.FontSize(9);
						break;
				}
				if (itemsPerRow % 2 == 1)
				{
					column++;
				}
				itemsPerRow++;
			}
		});
	}
}
