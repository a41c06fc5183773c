/*
 * Carries one ID measurement as a flat record: identifying fields, global and ROI results for
 * haze, sharpness, clarity, waviness and transmission, then tare data, ROI geometry and
 * calibration values. Each property has a DbInfo attribute with a code, a name and a group:
 * generalInfo, haze, sharpness, waviness, transmission, calibration or roi. Only the four
 * identifying fields also pass true. ROI results are arrays, and data with several numbers per
 * entry use jagged arrays.
 */
using Newtonsoft.Json;
using Jalsavo.Sdk.Devices.Business.Attributes;
using Jalsavo.Sdk.Devices.Business.Models;
using System;

namespace Jalsavo.Sdk.Devices.Id.Models
{
    /// <summary>
    /// One ID measurement: the global and per-ROI haze, sharpness, clarity, waviness and
    /// transmission values, plus the tare data and geometry they were measured with.
    /// </summary>
    public class IdCompositeResultDto : IResultDto
    {
        /// <summary>
        /// A new instance gets a fresh 32-character hex id, the GUID text without its hyphens,
        /// until another value is assigned.
        /// </summary>
        [DbInfo("MStr0001", "SourceIdentifier", true, "generalInfo")]
        public string SourceId { get; set; } = Guid.NewGuid().ToString().Replace("-", "");

        [DbInfo("MStr0004", "ModuleIdentifier", true, "generalInfo")]
        public string ModuleId { get; set; }

        [DbInfo("MStr0003", "Batch", true, "generalInfo")]
        public string Batch { get; set; }

        [DbInfo("MInt0001", "Index", true, "generalInfo")]
        public int MeasurementIndex { get; set; }

        [DbInfo("Str0001", "instrumentSn", "generalInfo")]
        public string InstrumentSn { get; set; }

        [DbInfo("DT0001", "dateCreated", "generalInfo")]
        public DateTime DateCreated { get; set; }

        /// <summary>
        /// Each code prefix here matches its property's type: Dbl for a double, DblL for a double
        /// array, DblLL for a jagged double array, and likewise Int, IntL and IntLL for ints. Each
        /// global value and its ROI array therefore sit under separate codes.
        /// </summary>
        [DbInfo("Dbl0044", "hazeValue", "haze")]
        public double Haze { get; set; }

        [DbInfo("DblL0017", "roiHaze", "haze")]
        public double[] RoiHazeValues { get; set; }

        [DbInfo("Dbl0045", "rawIdValue", "haze")]
        public double RawIdValue { get; set; }

        [DbInfo("DblL0018", "roiRawIdValues", "haze")]
        public double[] RoiRawIdValues { get; set; }

        [DbInfo("Dbl0046", "sharpnessValue", "sharpness")]
        public double Sharpness { get; set; }

        [DbInfo("DblL0019", "roiSharpness", "sharpness")]
        public double[] RoiSharpnessValues { get; set; }

        [DbInfo("Dbl0047", "clarityValue", "sharpness")]
        public double Clarity { get; set; }

        [DbInfo("DblL0020", "roiClarity", "sharpness")]
        public double[] RoiClarityValues { get; set; }

        [DbInfo("Dbl0048", "wavinessValue", "waviness")]
        public double Waviness { get; set; }

        [DbInfo("DblL0021", "roiWaviness", "waviness")]
        public double[] RoiWavinessValues { get; set; }

        [DbInfo("Dbl0049", "visualTransmission", "transmission")]
        public double VisualTransmission { get; set; }

        [DbInfo("Dbl0050", "diffuseTransmission", "transmission")]
        public double DiffuseTransmission { get; set; }

        [DbInfo("Dbl0051", "totalTransmission", "transmission")]
        public double TotalTransmission { get; set; }

        [DbInfo("DblL0022", "roiTransmission", "transmission")]
        public double[] RoiTransmissionValues { get; set; }

        [DbInfo("DblL0023", "roiHazeTare", "calibration")]
        public double[] RoiHazeTareData { get; set; }

        /// <summary>
        /// Sharpness and waviness tare data hold an array per entry, while haze and transmission
        /// tare hold a single value per entry.
        /// </summary>
        [DbInfo("DblLL0005", "roiSharpnessTare", "calibration")]
        public double[][] RoiSharpnessTareData { get; set; }

        [DbInfo("DblLL0006", "roiWavinessTare", "calibration")]
        public double[][] RoiWavinessTareData { get; set; }

        [DbInfo("DblL0024", "roiTransmissionTare", "calibration")]
        public double[] RoiTransmissionTareData { get; set; }

        [DbInfo("IntLL0001", "roiLocations", "roi")]
        public int[][] RoiLocations { get; set; }

        [DbInfo("IntLL0002", "transmissionRoiLocations", "roi")]
        public int[][] TransmissionRoiLocations { get; set; }

        [DbInfo("IntL0002", "imageCrop", "roi")]
        public int[] ImageCropData { get; set; }

        [DbInfo("DblL0025", "measurementArea", "roi")]
        public double[] MeasurementAreaSizeData { get; set; }

        [DbInfo("Int0003", "roiHeight", "roi")]
        public int RoiHeight { get; set; }

        [DbInfo("Int0004", "transmissionRoiSize", "roi")]
        public int TransmissionRoiSize { get; set; }

        [DbInfo("Dbl0052", "pixelsPerMm", "roi")]
        public double PixelsPerMm { get; set; }

        [DbInfo("Int0005", "darkValue", "calibration")]
        public int DarkValue { get; set; }

        /// <summary>
        /// Each correction point is its own double array inside the jagged array.
        /// </summary>
        [DbInfo("DblLL0007", "astmCorrectionPoints", "calibration")]
        public double[][] AstmCorrectionPoints { get; set; }

        /// <summary>
        /// The capture cropped to the measurement area, as a 16-bit grey PNG; null unless
        /// attachments were asked for.
        /// </summary>
        [JsonIgnore]
        [DbInfo("Img0021", "measurementImage", "generalInfo", MimeType = "image/png")]
        public byte[] MeasurementImage { get; set; }
    }
}
