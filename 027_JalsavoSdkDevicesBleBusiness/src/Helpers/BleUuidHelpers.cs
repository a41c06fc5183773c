namespace Jalsavo.Sdk.Devices.Ble.Business.Helpers;
/// <summary>
/// Helper methods for working with Bluetooth Low Energy UUIDs in the Jalsavo SDK.
/// This class provides utilities to expand 16-bit UUIDs to 128-bit UUIDs and
/// to safely parse string UUIDs with SDK-consistent validation behavior.
/// </summary>
public static class BleUuidHelpers
{
/// <summary>
/// The standard Bluetooth Base UUID used for 16-bit UUID expansion.
/// This is the official base UUID defined by the Bluetooth SIG.
/// </summary>
private const string BluetoothBaseUuid = "00000000-0000-1000-8000-00805f9b34fb";
/// <summary>
/// Converts a 16-bit UUID to a full 128-bit UUID using the Bluetooth Base UUID.
/// </summary>
/// <param name="shortUuid">The 16-bit SDK UUID identifier</param>
/// <returns>A full 128-bit Guid constructed from the 16-bit UUID and base UUID</returns>
/// <example>
/// <code>
/// // Convert the standard Device Information Service UUID
/// ushort dis16 = 0x180A;
/// var fullGuid = BleUuidHelpers.From16Bit(dis16);
/// </code>
/// </example>
public static Guid From16Bit(ushort shortUuid)
{
    // Guid.ToByteArray stores the first group little-endian, so bytes 0 and 1 are the low and high
    // bytes of the first 32-bit field. For 0x180A this gives 0000180a-0000-1000-8000-00805f9b34fb.
    byte[] baseBytes = Guid.Parse(BluetoothBaseUuid).ToByteArray();
    // Only the low 16 bits of the first field are replaced; bytes 2 and 3 stay zero from the base
    // UUID.
    baseBytes[0] = (byte)(shortUuid & 0xFF);
    baseBytes[1] = (byte)((shortUuid >> 8) & 0xFF);
    return new Guid(baseBytes);
}
/// <summary>
/// Attempts to parse a Bluetooth UUID from its string representation.
/// </summary>
/// <param name="input">The UUID string to parse</param>
/// <param name="result">When successful, contains the parsed Guid; otherwise, Guid.Empty</param>
/// <returns>True if the string was successfully parsed; otherwise, false</returns>
/// <remarks>
/// Supports the formats accepted by <see cref="Guid.TryParse(string, out Guid)"/>.
/// </remarks>
public static bool TryParse(string input, out Guid result)
{
    // Null, empty and whitespace input is rejected here so callers get false with Guid.Empty
    // rather than whatever Guid.TryParse does with them.
    if (string.IsNullOrWhiteSpace(input))
    {
        result = Guid.Empty;
        return false;
    }
    return Guid.TryParse(input, out result);
}
}
