/*
 * Repeats the seven Sa fields of ECoatWavescanStructure in the same order, then six reserved
 * floats that keep the row at 52 bytes.
 */
using System.Runtime.InteropServices;

namespace Jalsavo.Sdk.Devices.Tams.Models.Structures
{
    // Thirteen contiguous floats, including Reserved1..6 (no padding → 52 bytes).
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct WaveScanStructure
    {
        public float Sa_A;
        public float Sa_B;
        public float Sa_C;
        public float Sa_D;
        public float Sa_E;
        public float Sa_LW;
        public float Sa_SW;
        public float Reserved1;
        public float Reserved2;
        public float Reserved3;
        public float Reserved4;
        public float Reserved5;
        public float Reserved6;
    }
}
