/*
 * Maps the older HighGloss row: 44 floats and one int, with OTF inlined, for 180 bytes, which is
 * HighGlossLayout.Before2073Size. HighGlossLayout reads it only when fewer than 188 but at least
 * 180 bytes remain, and never reads a spectrum after it.
 */
using System.Runtime.InteropServices;

namespace Jalsavo.Sdk.Devices.Tams.Models.Structures
{
    // HighGloss row layout of older firmware, packed to 1 byte.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HighGlossStructureBefore2073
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
        public float C_ref;
        public float S_ref;
        public float Sq_ref;
        public float W_ref;
        public float D_ref;
        public float Htq;
        public float Vtq;
        public float Hw;
        public float Vw;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        public float[]? OTF;
        public float Hli;
        public float Vli;
        public float Std_dev_Hw;
        public float Std_dev_Vw;
        public float Waviness_raw;
        public float Waviness_lda;
        public float Waviness_slo;
        /// <summary>
        /// LongWave and ShortWave follow Waviness_slo here, without SD fields; ConvertResult copies
        /// by name, so they still reach the same DTO properties as in the current layout.
        /// </summary>
        public float LongWave;
        public float ShortWave;
        public float Tension;
        public float SD_T;
        public float Sa_SloX;
        public float Sa_SloY;
        public float Hxy;
    }
}
