using System.Text;
using System.Text.RegularExpressions;

namespace Jalsavo.Sdk.Devices.Microscopes.Business.Discovery;

/// <summary>
/// A stable identity for one camera of a microscope.
/// </summary>
/// <remarks>
/// USB webcams often report an empty device serial number, so a locally generated serial number
/// is used when necessary. The microscope model is deliberately not part of the identity: a
/// camera serial number is specific enough on its own.
/// </remarks>
public sealed record CameraIdentity
{
    /// <summary>Prefix applied to locally generated serial numbers so they are never confused with real hardware serial numbers.</summary>
    public const string SyntheticSerialPrefix = "LOC-";

    /// <summary>
    /// Matches only the first VID/PID pair and accepts either case; the digits are uppercased
    /// afterwards.
    /// </summary>
    private static readonly Regex _usbIdPattern = new("VID_(?<vid>[0-9A-Fa-f]{4})&PID_(?<pid>[0-9A-Fa-f]{4})", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>The camera device path; distinguishes cameras on machines with more than one <b>camera</b>.</summary>
    public required string DeviceId { get; init; }

    /// <summary>The camera's USB friendly name (as Windows reports it).</summary>
    public string? DisplayName { get; init; }

    /// <summary>The USB vendor identifier, 4 hexadecimal digits, e.g. <c>0D62</c> for Dino-Lite.</summary>
    public string? VendorId { get; init; }

    /// <summary>The USB product identifier, 4 hexadecimal digits, e.g. <c>0046</c>.</summary>
    public string? ProductId { get; init; }

    /// <summary>The camera serial number: real or USB-reported when available, otherwise locally generated.</summary>
    public required string SerialNumber { get; init; }

    /// <summary>True when <see cref="SerialNumber"/> was generated locally because no device serial number was reported.</summary>
    public required bool IsSyntheticSerialNumber { get; init; }

    /// <summary>The vendor and product identifier as a PnP hardware identifier, e.g. <c>USB\VID_0D62&amp;PID_0046</c>.</summary>
    public string? HardwareId { get; init; }

    /// <summary>
    /// Creates the identity of a camera, taking the serial number from the parent device instance identifier when it holds one.
    /// </summary>
    /// <example>
    /// <c>USB\VID_0D62&amp;PID_0046\VID0DLIGHTK0001T</c> yields the serial number <c>VID0DLIGHTK0001T</c>;
    /// <c>USB\VID_0BDA&amp;PID_58B1&amp;...&amp;0000</c> holds none, so a serial number is generated locally.
    /// </example>
    public static CameraIdentity Create(string deviceId, string displayName, string parentInstanceId)
    {
        // The parent ID is tried first; the device path is the fallback for VID/PID only, never
        // for the serial number.
        var idMatch = _usbIdPattern.Match(parentInstanceId is null ? string.Empty : parentInstanceId);
        if (!idMatch.Success)
        {
            idMatch = _usbIdPattern.Match(deviceId);
        }

        var vendorId = idMatch.Success ? idMatch.Groups["vid"].Value.ToUpperInvariant() : null;
        var productId = idMatch.Success ? idMatch.Groups["pid"].Value.ToUpperInvariant() : null;
        // Only the parent instance ID can provide a real serial number.
        var serialNumber = ExtractSerialNumber(parentInstanceId);
        if (serialNumber is not null)
        {
            // The vendor and product IDs in this identity may be null when neither string contains
            // a VID/PID pair.
            return new CameraIdentity
            {
                DeviceId = deviceId,
                DisplayName = displayName,
                VendorId = vendorId,
                ProductId = productId,
                SerialNumber = serialNumber,
                IsSyntheticSerialNumber = false,
                HardwareId = BuildHardwareId(vendorId, productId)
            };
        }

        return new CameraIdentity
        {
            DeviceId = deviceId,
            DisplayName = displayName,
            VendorId = vendorId,
            ProductId = productId,
            SerialNumber = BuildSyntheticSerialNumber(vendorId, productId, deviceId),
            IsSyntheticSerialNumber = true,
            HardwareId = BuildHardwareId(vendorId, productId)
        };
    }

    internal static string? ExtractSerialNumber(string? parentInstanceId)
    {
        // Null, empty or whitespace-only input never yields a serial number.
        if (string.IsNullOrWhiteSpace(parentInstanceId))
        {
            return null;
        }

        var index = parentInstanceId.LastIndexOf('\\');
        // With a trailing backslash, or no backslash at all, the whole string is examined.
        var value = index >= 0 && index < parentInstanceId.Length - 1 ? parentInstanceId[(index + 1)..] : parentInstanceId;
        // A segment containing '&' is a generated instance ID, not a serial number.
        if (value.Length is 0 || value.Contains('&'))
        {
            return null;
        }

        var sanitized = Sanitize(value);
        // A segment made only of punctuation sanitises to empty, which counts as no serial number.
        if (sanitized.Length <= 0)
        {
            return null;
        }

        return sanitized;
    }

    private static string BuildSyntheticSerialNumber(string? vendorId, string? productId, string deviceId)
    {
        // For a '#'-separated path, the third segment is used; otherwise the whole path is used.
        var parts = deviceId.Split('#', StringSplitOptions.RemoveEmptyEntries);
        var stable = parts.Length >= 3 ? parts[2] : deviceId;
        var builder = new StringBuilder(SyntheticSerialPrefix);
        // VID and PID are added only as a pair; with either one missing, the result is just the
        // prefix plus the sanitised path.
        if (vendorId is not null && productId is not null)
        {
            builder.Append(vendorId).Append('-').Append(productId).Append('-');
        }

        builder.Append(Sanitize(stable));
        return builder.ToString().ToUpperInvariant();
    }

    private static string? BuildHardwareId(string? vendorId, string? productId)
    {
        if (vendorId is null || productId is null)
        {
            return null;
        }

        return "USB\\VID_" + vendorId + "&PID_" + productId;
    }

    /// <summary>
    /// Replaces each character that is not a letter or digit with '-', then trims dashes from both
    /// ends; for example, "{ab}" becomes "ab".
    /// </summary>
    private static string Sanitize(string value)
    {
        var builder = new StringBuilder(value.Length);
        foreach (var character in value)
        {
            builder.Append(char.IsLetterOrDigit(character) ? character : '-');
        }

        return builder.ToString().Trim('-');
    }
}
