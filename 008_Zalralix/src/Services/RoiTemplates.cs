using System.Globalization;
using System.Text;
using Jalsavo.AppearanceElements.Porters.Devices.Envi;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Services;


/// <summary>
/// Translates saved ROI templates between what the analysis stores and the two shapes the
/// front end works in: the ImageWidth/ImageHeight/Name,Shape,X,Y,Width,Height CSV they are
/// exported as, and the overlays drawn over the colour image.
///
/// A template keeps the image size its regions were drawn at, so that applying it to another
/// measurement scales the regions to that measurement's own pixels.
/// </summary>
public static class RoiTemplates
{
    private const string Header = "Name,Shape,X,Y,Width,Height,ImageWidth,ImageHeight";

    /// <summary>A saved template, from the shapes one measurement was displayed with.</summary>
    public static RoiTemplate From(
        string name,
        IEnumerable<StoredSpectralRoi> rois,
        (double Width, double Height) image) =>
        new(
            name,
            image.Width,
            image.Height,
            rois.Select(roi => new RoiTemplateRegion(roi.Name, roi.Shape, roi.X, roi.Y, roi.Width, roi.Height)).ToList());

    /// <summary>
    /// A template's regions as the shapes to store against another measurement, in that
    /// measurement's own pixels, which is what lets one template be applied to every
    /// measurement in a sample.
    /// </summary>
    public static List<StoredSpectralRoi> Apply(RoiTemplate template, string measurementId, (double Width, double Height) image, int firstColour) =>
        [.. template.Regions.Select((region, index) =>
        {
            // The region is rebuilt at the size the template was drawn at and then scaled. For
            // example, x 100 drawn on a 1000-pixel-wide image lands at x 50 on a 500-pixel-wide
            // measurement.
            SpectralImageRegion scaled = new SpectralImageRegion(
                    region.Name, region.Shape, region.X, region.Y, region.Width, region.Height, template.ImageWidth, template.ImageHeight)
                .ScaledTo(image.Width, image.Height);

            return new StoredSpectralRoi
            {
                Id = Guid.NewGuid().ToString("N"),
                MeasurementId = measurementId,
                Name = region.Name,
                Shape = region.Shape,
                X = scaled.X,
                Y = scaled.Y,
                Width = scaled.Width,
                Height = scaled.Height,
                Colour = SpectralRois.Colours[(firstColour + index) % SpectralRois.Colours.Length]
            };
        })];

    /// <summary>A template as a CSV: the header row, then one row per region.</summary>
    public static string ToCsv(RoiTemplate template)
    {
        // The header lists the columns in the order the rows are written below, and FromCsv reads
        // them back by that same position.
        StringBuilder text = new StringBuilder().AppendLine(Header);
        foreach (RoiTemplateRegion region in template.Regions)
        {
            // Only the name is quoted, because it is the one free-text cell. Shape is written raw
            // and is expected to hold no comma.
            text.AppendLine(string.Join(",",
                Quote(region.Name), region.Shape,
                Number(region.X), Number(region.Y), Number(region.Width), Number(region.Height),
                Number(template.ImageWidth), Number(template.ImageHeight)));
        }
        return text.ToString();
    }

    /// <summary>
    /// A template read back out of a CSV, under the name it was imported with. Throws a
    /// FormatException when the text is not a template, which is how a wrong file is
    /// reported rather than coming back as an empty list the user is left to puzzle over.
    /// </summary>
    public static RoiTemplate FromCsv(string name, string csv)
    {
        // Line endings are normalised to "\n" and blank lines are dropped, so a file saved on
        // Windows or ending in a newline yields no empty rows. A file with only the header gives a
        // template with no regions and an image size of 0 by 0.
        string[] lines = csv.Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Only the first two header names are checked, case-insensitively, so a header with
        // different later columns still passes. Every later row is then read strictly by position.
        if (lines.Length == 0 || !lines[0].Trim().StartsWith("Name,Shape", StringComparison.OrdinalIgnoreCase))
        {
            throw new FormatException("The file is not an Zalralix ROI template (expected the header Name,Shape,X,Y,Width,Height,ImageWidth,ImageHeight).");
        }

        List<RoiTemplateRegion> regions = [];
        double imageWidth = 0, imageHeight = 0;
        foreach (string line in lines.Skip(1))
        {
            List<string> cells = Split(line);
            // Cells past the eighth are ignored, so a row may carry extra columns. Fewer than
            // eight reject the whole file rather than skipping the row.
            if (cells.Count < 8)
            {
                throw new FormatException($"Line \"{line}\" has {cells.Count} of 8 cells.");
            }

            // Any shape other than "Ellipse" or "Point", including an empty cell or different
            // casing, is read as "Rectangle".
            string shape = cells[1] is "Ellipse" or "Point" ? cells[1] : "Rectangle";
            // Parse throws FormatException on a cell that is not an invariant-culture number,
            // which reports the file as wrong in the same way as a bad header does.
            regions.Add(new RoiTemplateRegion(cells[0], shape, Parse(cells[2]), Parse(cells[3]), Parse(cells[4]), Parse(cells[5])));
            // Every row repeats the image size, and each row overwrites it, so the template keeps
            // the size given on the last row.
            imageWidth = Parse(cells[6]);
            imageHeight = Parse(cells[7]);
        }

        return new RoiTemplate(name, imageWidth, imageHeight, regions);
    }

    /// <summary>
    /// The invariant culture keeps the decimal point from being written as a comma, which would
    /// split the cell. Values are rounded to three decimals, so 12.34567 is written as 12.346.
    /// </summary>
    private static string Number(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    private static double Parse(string text) => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

    private static string Quote(string text) =>
        text.Contains(',') || text.Contains('"') ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;

    /// <summary>A CSV line split on commas, which a quoted name may contain without breaking the row.</summary>
    private static List<string> Split(string line)
    {
        List<string> cells = [];
        StringBuilder cell = new StringBuilder();
        bool quoted = false;
        for (int index = 0; index < line.Length; index++)
        {
            char character = line[index];
            if (quoted)
            {
                // Inside quotes, a doubled quote stands for one literal quote, and the second
                // quote is skipped.
                if (character == '"' && index + 1 < line.Length && line[index + 1] == '"')
                {
                    cell.Append('"');
                    index++;
                }
                else if (character == '"')
                {
                    quoted = false;
                }
                else
                {
                    cell.Append(character);
                }
            }
            else if (character == '"')
            {
                quoted = true;
            }
            else if (character == ',')
            {
                // Only cells before the last comma are kept untrimmed. A comma inside quotes never
                // reaches this branch.
                cells.Add(cell.ToString());
                cell.Clear();
            }
            else
            {
                cell.Append(character);
            }
        }

        // The final cell is trimmed, which strips a trailing "\r" or space left after the image
        // height.
        cells.Add(cell.ToString().Trim());
        return cells;
    }
}
