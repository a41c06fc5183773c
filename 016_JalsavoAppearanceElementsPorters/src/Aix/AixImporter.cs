/*
 * Turns raw AIX bytes into an import payload. It hashes the bytes into an identifier, parses them
 * with AixFile.Read, builds spectral image metadata from the file's comment lines and XMP packet,
 * and hands both to SpectralImageTuples.Build. The timestamp comes from a "Capture Date" comment
 * first, then from the first date-like XMP attribute. Any exception is logged and returned as an
 * unsuccessful result rather than thrown.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Jalsavo.DataVault.Entities;
using Jalsavo.AppearanceElements.Porters.Devices.Envi;
using Jalsavo.Sdk.Porter;
using Jalsavo.Sdk.Porter.Business;
using Serilog;

namespace Jalsavo.AppearanceElements.Porters.Devices.Aix;

/// <summary>
/// Imports an AIX multispectral capture as spectral image measurements.
/// </summary>
public sealed partial class AixImporter : IImporter
{
    private readonly string? _fileName;

    public AixImporter(string? fileName = null)
    {
        _fileName = fileName;
    }

    public Task<ImportPayload> ImportMeasurementsFromByteArray(byte[] data)
    {
        // The first 24 hex digits of SHA-256 (96 bits) depend only on the bytes, not the file
        // name, so re-importing identical data yields the same identifier. It is computed before
        // the try so the failure result carries it too.
        var identifier = "aix:" + Convert.ToHexStringLower(SHA256.HashData(data))[..24];
        try
        {
            var aix = AixFile.Read(data);
            // With no file name given, the display name falls back to "aix".
            var displayName = Path.GetFileNameWithoutExtension(_fileName ?? "aix");
            var metadata = new SpectralImageInfo(
                Name: displayName,
                Timestamp: CommentDate(aix.Comments) ?? Timestamp(aix.Xmp),
                Serial: Comment(aix.Comments, ScannerSerial()),
                Sensor: Comment(aix.Comments, CapturedBy()) is { } capturedBy ? capturedBy + " (AIX multispectral)" : "AIX multispectral",
                Firmware: null,
                RecordingMode: null,
                IntegrationTime: null,
                TurnClockwise: false,
                ReflectanceSource: aix.Reconstructed
                    ? $"reconstructed from {aix.Channels} channels (Samples2Spectrum)"
                    : "spectral frames (AIX)",
                Comment: aix.Comments.Count > 0 ? string.Join(Environment.NewLine, aix.Comments) : null);
            return Task.FromResult(new ImportPayload
            {
                Results = [new ImportResult { MeasurementIdentifier = identifier, Successful = true }],
                Measurements = SpectralImageTuples.Build(aix, metadata, identifier)
            });
        }
        catch (Exception e)
        {
            Log.Error(e, "AIX import failed.");
            return Task.FromResult(new ImportPayload
            {
                Results =
                [
                    new ImportResult { MeasurementIdentifier = identifier, Successful = false, Exception = e, ErrorMessage = e.Message }
                ]
            });
        }
    }

    [GeneratedRegex("(?:CreateDate|DateTimeOriginal|ModifyDate|MetadataDate)\\s*(?:=\\s*\"|>)\\s*([0-9]{4}-[0-9]{2}-[0-9]{2}T[^\"<]+)")]
    private static partial Regex XmpDate();

    [GeneratedRegex(@"^Captured by\s+([^,]+)", RegexOptions.IgnoreCase)]
    private static partial Regex CapturedBy();

    [GeneratedRegex(@"^Scanner Serial:\s*(.+)$", RegexOptions.IgnoreCase)]
    private static partial Regex ScannerSerial();

    [GeneratedRegex(@"^Capture Date:\s*\w{3}\s+(\w{3})\s+(\d{1,2})\s+(\d{2}:\d{2}:\d{2})\s+(\w+)\s+(\d{4})$", RegexOptions.IgnoreCase)]
    private static partial Regex CaptureDate();

    /// <summary>
    /// Trims each comment and returns trimmed group 1 of the first one that matches, or null when
    /// none does.
    /// </summary>
    private static string? Comment(IEnumerable<string> comments, Regex pattern)
        => comments.Select(comment => pattern.Match(comment.Trim())).FirstOrDefault(match => match.Success)?.Groups[1].Value.Trim();

    private static DateTimeOffset? CommentDate(IEnumerable<string> comments)
    {
        var match = comments.Select(comment => CaptureDate().Match(comment.Trim())).FirstOrDefault(item => item.Success);
        if (match == null)
            return null;

        // Reorders the captures (month, day, time, zone, year) into day, month, year, time so the
        // text fits the exact "d MMM yyyy HH:mm:ss" format below. The zone group is handled
        // separately.
        var value = $"{match.Groups[2].Value} {match.Groups[1].Value} {match.Groups[5].Value} {match.Groups[3].Value}";
        if (!DateTime.TryParseExact(value, "d MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var local))
            return null;

        // Only the German and Central European abbreviations get an offset. Any other zone name,
        // including UTC, falls back to a zero offset while keeping the parsed clock time
        // unchanged.
        var offset = match.Groups[4].Value.ToUpperInvariant() switch
        {
            "CET" or "MEZ" => TimeSpan.FromHours(1),
            "CEST" or "MESZ" => TimeSpan.FromHours(2),
            _ => TimeSpan.Zero
        };
        return new DateTimeOffset(local, offset);
    }

    private static DateTimeOffset? Timestamp(string? xmp)
    {
        if (xmp == null)
            return null;
        var match = XmpDate().Match(xmp);
        // Only the first regex hit is tried, so an unparsable first date gives null even if a
        // later one would parse. A value without an offset is taken as UTC.
        return match is { Success: true }
               && DateTimeOffset.TryParse(match.Groups[1].Value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var timestamp)
            ? timestamp
            : null;
    }
}
