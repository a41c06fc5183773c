/*
 * Maps a 128-byte row header: the two fixed strings, nine 4-byte enum or int fields, seven floats
 * and four ints. ConvertResult reads the timestamp, algorithm type, batch, count and serial from
 * it.
 */
using System.Runtime.InteropServices;

namespace Jalsavo.Sdk.Devices.Tams.Models.Structures
{
    // Row header: timestamp and serial number are fixed 32/16-byte strings.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InitialStructure
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Date_Time;
        /// <summary>
        /// Enum fields marshal as the 4-byte int underlying their enum.
        /// </summary>
        public QCALGOTYPE QC_Algo_Type;
        public SURFACETYPE Surface_Type;
        public int Batch;
        public int Count;
        public int Abs;
        public int Batch_Close;
        public int SD_Warning;
        public ORIENTATION Surface_Orientation;
        public ORIENTATION TAMS_Orientation;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string TAMS_Serial_Number;
        public float Int_Time;
        public float Ave_Int;
        public float Bg_max;
        public float Bg_mean;
        public float Temp;
        public float Bat_Gauge_Temp;
        public float Voltage;
        public int Ullf;
        public int Urlf;
        public int Utlf;
        public int Ublf;
    }

    /// <summary>
    /// Members count up from NO_ALGO_TYPE = 0: CC_TAMS_STD to CC_TENSION are 1 to 7 and
    /// EC_RM_TAMS_STD to EC_RM_DAIMLER are 8 to 16, the two ranges ConvertAlgoType labels.
    /// </summary>
    public enum QCALGOTYPE
    {
        NO_ALGO_TYPE = 0,

        // High Gloss ------------------------
        CC_TAMS_STD,
        CC_RENAULT,
        CC_WS_BANDS,
        CC_O_ROUGH,
        CC_CURVATURE_K,
        CC_TEXTURE_T,
        CC_TENSION,

        // Low Gloss -------------------------
        EC_RM_TAMS_STD,
        EC_RM_VW_STD,
        EC_RM_GM_STD,
        EC_RM_O_ROUGH,
        EC_RM_WS_BANDS,
        EC_RM_CURVATURE_K,
        EC_RM_TEXTURE_T,
        EC_RM_ORI_STD,
        EC_RM_DAIMLER,
        IN_TAMS_STD,
        IN_VW_STD,

        /// <summary>
        /// MAX_QC_ALGO_TYPE is 19, and the IN_KM members after it continue at 20 to 23, above that
        /// bound.
        /// </summary>
        MAX_QC_ALGO_TYPE,
        IN_KM_1,
        IN_KM_2,
        IN_KM_3,
        IN_KM_4,
    }

    /// <summary>
    /// SURFNONE is 0 and the rest follow as 1 to 5.
    /// </summary>
    public enum SURFACETYPE
    {
        SURFNONE = 0,
        CCOAT,
        ECOAT,
        RMAT,
        INTERIOR,
        MAX_SURFACETYPE
    }

    public enum ORIENTATION
    {
        NO_ORIENTATION = 0,
        HORIZONTAL,
        VERTICAL,
        MAX_ORIENTATION
    }
}
