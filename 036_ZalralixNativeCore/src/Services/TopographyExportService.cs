/*
 * Turns a 3D gloss height plot into X3P bytes and can save them to a file the user picks.
 * ExportX3p asks the file picker for a path, then calls BuildX3p and writes the result to disk.
 * ToX3p returns the same bytes without any dialog. BuildX3p converts heights to metres, fills the
 * axis and metadata fields, and hands the file object to X3pReader.Write.
 */
using Zalralix.Services;
using Zalralix.Services.Gloss;
using Jalsavo.AppearanceElements.Porters.Devices.X3p;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using CorUI.Services;

namespace Zalralix.NativeCore.Services;

public class TopographyExportService : ITopographyExportService
{
    private const string X3pFileFilter = "X3P surface (ISO 25178-72)|*.x3p";

    private readonly IFilePickerService _filePickerService;

    public TopographyExportService(IFilePickerService filePickerService)
    {
        _filePickerService = filePickerService;
    }

    public bool IsAvailable => true;

    public async Task<bool> ExportX3p(GlossPlot3DData plot, string unit, CompactMeasurement? measurement, string metricId)
    {
        // The default name uses the measurement's name, or metricId when there is no measurement
        // or no name, and then has invalid file name characters replaced.
        string? path = await _filePickerService.SaveFileAsync(new FileSaveOptions
        {
            Title = "Export X3P",
            DefaultFileName = SafeName(measurement?.Name ?? metricId) + ".x3p",
            Filter = X3pFileFilter
        });

        // A null or empty path means the dialog was dismissed, so nothing is built or written and
        // false is returned.
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        byte[] bytes = BuildX3p(plot, unit, measurement, metricId);
        // The bytes go to a sibling .tmp file first and are then moved over the target, so an
        // existing file at path is replaced only after the whole array has been written.
        string tempPath = path + ".tmp";
        await File.WriteAllBytesAsync(tempPath, bytes);
        File.Move(tempPath, path, overwrite: true);
        return true;
    }

    public byte[]? ToX3p(GlossPlot3DData plot, string unit, CompactMeasurement measurement, string metricId)
        => BuildX3p(plot, unit, measurement, metricId);

    public static byte[] BuildX3p(GlossPlot3DData plot, string unit, CompactMeasurement? measurement, string metricId)
    {
        // A unit without a metres factor stops the export with NotSupportedException before any
        // height is read.
        double metresPer = TopographyUnits.MetresPer(unit)
            ?? throw new NotSupportedException($"Heights in \"{unit}\" are not a length and cannot be written as X3P.");

        // HeightData is read by flat index up to Columns × Rows, so it must hold at least that
        // many values.
        int count = plot.Columns * plot.Rows;
        var heights = new double[count];

        for (int i = 0; i < count; i++)
        {
            float height = plot.HeightData[i];
            // Non-finite heights become NaN, and finite ones are scaled: 2.5 with a factor of 1e-6
            // becomes 2.5e-6.
            heights[i] = float.IsFinite(height) ? height * metresPer : double.NaN;
        }

        var file = new X3pFile
        {
            FeatureType = X3pFeatureType.Surface,
            X = X3pAxis.Incremental(plot.PixelSizeX * 0.001, 0),
            Y = X3pAxis.Incremental(plot.PixelSizeY * 0.001, 0),
            Z = X3pAxis.AbsoluteAxis(X3pDataType.Float64, null, 0),
            SizeX = plot.Columns,
            SizeY = plot.Rows,
            Heights = heights,
            Date = measurement?.GetDataFor("DT0001") switch
            {
                DateTime dateTime => new DateTimeOffset(dateTime),
                DateTimeOffset dateTimeOffset => dateTimeOffset,
                _ => null
            },
            Serial = measurement?.GetDataFor("Str0001")?.ToString(),
            Creator = "Zalralix",
            ProbingType = "NonContacting",
            Comment = $"Exported by Zalralix from metric {metricId}"
                      + (measurement?.Name is { Length: > 0 } measurementName ? $", measurement {measurementName}" : "")
                      + (TopographyUnits.IsPerceived(unit)
                          ? $"; heights are perceived ({unit}, photometric stereo), written as micrometres"
                          : "")
        };

        return X3pReader.Write(file);
    }

    /// <summary>
    /// Each character in the platform's invalid file name set becomes an underscore, so "a/b"
    /// becomes "a_b".
    /// </summary>
    private static string SafeName(string name) =>
        new(name.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character).ToArray());
}
