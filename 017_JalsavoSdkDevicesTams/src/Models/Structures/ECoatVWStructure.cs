/*
 * Two packed floats, 8 bytes, read in declaration order.
 */
using System.Runtime.InteropServices;

namespace Jalsavo.Sdk.Devices.Tams.Models.Structures
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ECoatVWStructure
    {
        public float Wa0p8;
        public float Wsa1to5;
    }
}
