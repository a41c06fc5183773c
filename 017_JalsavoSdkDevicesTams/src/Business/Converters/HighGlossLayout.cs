using System;
using System.Runtime.InteropServices;
using Jalsavo.Sdk.Devices.Tams.Models.Structures;

namespace Jalsavo.Sdk.Devices.Tams.Business.Converters;

/// <summary>
/// Wire layout for <see cref="HighGlossStructure"/> rows.
/// </summary>
public static class HighGlossLayout
{
    /// <summary>
    /// Marshalled byte size of <see cref="HighGlossStructure"/>, the current row layout.
    /// </summary>
    public static readonly int CurrentSize = Marshal.SizeOf<HighGlossStructure>();

    /// <summary>
    /// Marshalled byte size of <see cref="HighGlossStructureBefore2073"/>, the row layout
    /// of older firmware.
    /// </summary>
    public static readonly int Before2073Size = Marshal.SizeOf<HighGlossStructureBefore2073>();

    /// <summary>Spectrum points that may follow the current header.</summary>
    public const int SpectrumValues = 100;

    /// <summary>
    /// Deserializes one HighGloss row. When enough bytes remain for the current layout
    /// it is read, followed by the spectrum if the remaining bytes hold one; otherwise
    /// the older layout is read. Returns null when too few bytes remain for either.
    /// </summary>
    public static object? Read(byte[] data, ref int offset, out float[]? spectrum)
    {
        // Spectrum stays null for the older layout and for a current row with fewer than 400 bytes
        // following it.
        spectrum = null;

        var remaining = data.Length - offset;
        // The current layout is tried first because it is the larger one; a short tail falls
        // through to the older layout.
        if (remaining >= CurrentSize)
        {
            var structure = DataToStructure.ByteArrayToStructure<HighGlossStructure>(data, ref offset);
            // The spectrum needs 100 × 4 = 400 bytes; a partial tail is left unread and offset
            // stays at the end of the header.
            if (data.Length - offset >= SpectrumValues * sizeof(float))
            {
                spectrum = new float[SpectrumValues];
                Buffer.BlockCopy(data, offset, spectrum, 0, SpectrumValues * sizeof(float));
                offset += SpectrumValues * sizeof(float);
            }
            return structure;
        }

        // Offset is untouched when null is returned.
        if (remaining < Before2073Size)
            return null;

        return DataToStructure.ByteArrayToStructure<HighGlossStructureBefore2073>(data, ref offset);
    }
}
