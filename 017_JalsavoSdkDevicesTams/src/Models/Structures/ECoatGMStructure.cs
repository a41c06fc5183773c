/*
 * Maps a 96-byte row of 24 floats packed to 1 byte, in six groups of four. The marshaller fills
 * fields in declaration order, so reordering or inserting a field shifts every later value.
 */
using System.Runtime.InteropServices;

namespace Jalsavo.Sdk.Devices.Tams.Models.Structures
{
    /// <summary>
    /// Per-section metrics (Sa / RaX / RaY / RSM for Appearance, Peel, Band B,
    /// Band C, Low/High WaveScan).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ECoatGMStructure
    {
        /// <summary>
        /// Every group repeats Sa, RaX, RaY and RSM in that order.
        /// </summary>
        public float Sa_App;
        public float RaX_App;
        public float RaY_App;
        public float RSM_App;

        public float Sa_Peel;
        public float RaX_Peel;
        public float RaY_Peel;
        public float RSM_Peel;

        public float Sa_Band_B;
        public float RaX_Band_B;
        public float RaY_Band_B;
        public float RSM_Band_B;

        public float Sa_Band_C;
        public float RaX_Band_C;
        public float RaY_Band_C;
        public float RSM_Band_C;

        public float Sa_Lw;
        public float RaX_Lw;
        public float RaY_Lw;
        public float RSM_Lw;

        public float Sa_Sw;
        public float RaX_Sw;
        public float RaY_Sw;
        public float RSM_Sw;
    }
}
