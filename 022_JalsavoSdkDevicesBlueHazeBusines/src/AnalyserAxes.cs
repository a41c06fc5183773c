/*
 * Stores one analyser-axes record per serial number as an indented JSON file in a chosen
 * directory, and reads it back; Load returns null when no file exists. Save and Load both build
 * the path through PathFor, so they always agree on the file name. Save creates the directory
 * first, then writes a .tmp sibling and moves it over the target.
 */
using System.Text.Json;

namespace Jalsavo.Sdk.Devices.BlueHaze.Business
{
    public sealed record AnalyserAxes(
        DateTimeOffset Time,
        string RotatorSerial,
        double MaxAngleDeg,
        double MinAngleDeg,
        double UncertaintyDeg,
        double Dolp,
        double ExposureMs,
        double Gain,
        double StepDeg,
        double Drift)
    {
        private const string FileSuffix = "_analyser-axes.json";

        public static string PathFor(string directory, string serialNumber) => Path.Combine(directory, Safe(serialNumber) + FileSuffix);

        public void Save(string directory, string serialNumber)
        {
            Directory.CreateDirectory(directory);
            var path = PathFor(directory, serialNumber);
            var tempPath = path + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tempPath, path, overwrite: true);
        }

        public static AnalyserAxes? Load(string directory, string serialNumber)
        {
            var path = PathFor(directory, serialNumber);
            return File.Exists(path) ? JsonSerializer.Deserialize<AnalyserAxes>(File.ReadAllText(path)) : null;
        }

        /// <summary>
        /// Each character that is not a letter, digit, '-' or '_' becomes '_'; for example, serial
        /// "AB 12/3" becomes "AB_12_3".
        /// </summary>
        private static string Safe(string text) => new(text.Select(character => char.IsLetterOrDigit(character) || character is '-' or '_' ? character : '_').ToArray());
    }
}
