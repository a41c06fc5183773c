/*
 * Maps the current HighGloss row: 46 floats and one int, with OTF inlined, for 188 bytes, which is
 * HighGlossLayout.CurrentSize. HighGlossLayout reads this layout whenever at least 188 bytes
 * remain, so any change in field count, type or order moves every later value.
 */
using System.Runtime.InteropServices;

namespace Jalsavo.Sdk.Devices.Tams.Models.Structures
{
    // Current HighGloss row layout, packed to 1 byte.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HighGlossStructure
    {
        public float Contrast;
        public float Sharpness;
        public float Sharpnessq;
        public float Waviness;
        public float Dimension;
        public float Quality;
        public float Harmony;
        public float SD_contarst;
        public float SD_sharpness;
        public float SD_sharpnessq;
        public float SD_waviness;
        public float SD_dimension;
        public int H_val_OK_delta_S_detected;
        public float Gloss;
        public float SD_gloss;
        public float DOI;
        public float SD_DOI;
        /// <summary>
        /// LongWave, ShortWave and their SD fields sit here, before C_ref; the older layout lacks
        /// the SD pair and is 8 bytes shorter.
        /// </summary>
        public float LongWave;
        public float LongWave_SD;
        public float ShortWave;
        public float ShortWave_SD;
        public float C_ref;
        public float S_ref;
        public float Sq_ref;
        public float W_ref;
        public float D_ref;
        public float Htq;
        public float Vtq;
        public float Hw;
        public float Vw;
        /// <summary>
        /// Inlined as 20 bytes; ConvertResult turns the five-element array into a list for the OTF
        /// property.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        public float[]? OTF;
        public float Hli;
        public float Vli;
        public float Std_dev_Hw;
        public float Std_dev_Vw;
        public float Waviness_raw;
        public float Waviness_lda;
        public float Waviness_slo;
        public float Tension;
        public float SD_T;
        public float Sa_SloX;
        public float Sa_SloY;
        public float Hxy;
    }
}
