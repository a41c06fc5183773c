/*
 * Six packed floats, 24 bytes, whose first four fields match the first four of DaimlerStructure in
 * name and order.
 */
using System.Runtime.InteropServices;

namespace Jalsavo.Sdk.Devices.Tams.Models.Structures
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ECoatStandardStructure
    {
        public float OpticalRa;
        public float OpticalRq;
        public float Waviness;
        public float Quality;
        public float HW;
        public float VW;
    }
}
