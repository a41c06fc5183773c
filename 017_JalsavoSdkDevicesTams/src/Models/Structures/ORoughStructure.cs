/*
 * Maps a 56-byte row: two filter-type enums as 4-byte ints, four band limits, then Sa, RaX, RaY
 * and RSM for each of two bands.
 */
using System.Runtime.InteropServices;

namespace Jalsavo.Sdk.Devices.Tams.Models.Structures
{
    internal enum FILTER_TYPE
    {
        NOFILTER,
        HPF,
        LPF,
        BPF,
        BPFX,
        MAX_FILTER_TYPE
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ORoughStructure
    {
        /// <summary>
        /// Private, so public-field reflection such as ConvertResult's skips these, though they
        /// still take their 8 bytes in the layout.
        /// </summary>
        private FILTER_TYPE Band_1_Filter_Type;
        private FILTER_TYPE Band_2_Filter_Type;
        public float Band_1_Low_Lim;
        public float Band_1_High_Lim;
        public float Band_2_Low_Lim;
        public float Band_2_High_Lim;

        public float Band_1_Sa;
        public float Band_1_RaX;
        public float Band_1_RaY;
        public float Band_1_RSM;

        public float Band_2_Sa;
        public float Band_2_RaX;
        public float Band_2_RaY;
        public float Band_2_RSM;
    }
}
