/*
 * Holds the values of one measurement as settable properties and implements IResultDto. Each
 * property carries a DbInfo attribute with a fixed GUID and a key string. An optional array
 * argument sorts properties into a "generalInfo" set or an "acquisition" set, and some properties
 * have no group. The three byte-array images also set MimeType to image/png. Measured and
 * acquisition numbers are nullable types, so any value left unset stays null instead of reading as
 * 0.
 */
using Jalsavo.Sdk.Devices.Business.Attributes;
using Jalsavo.Sdk.Devices.Business.Models;
namespace Jalsavo.Sdk.Devices.BlueHaze.Models
{
    public class BlueHazeResultDto : IResultDto
    {
        /// <summary>
        /// A new instance gets a fresh GUID written as 32 hex digits: ToString yields the
        /// 36-character hyphenated form, and Replace removes its four hyphens. Assigning the
        /// property replaces this default.
        /// </summary>
        [DbInfo("c425ba49-3518-4702-9f33-36a302879a97", "SourceIdentifier", true, new[] { "generalInfo" })]
        public string SourceId { get; set; } = Guid.NewGuid().ToString().Replace("-", "");

        [DbInfo("63f3c7bb-2338-40c5-8536-8fb9d6debf92", "Batch", true, new[] { "generalInfo" })]
        public string Batch { get; set; }

        [DbInfo("c4b77f19-e3a3-4ede-a9ba-8a06050076c0", "ModuleIdentifier", true, new[] { "generalInfo" })]
        public string ModuleId { get; set; }

        [DbInfo("b03bbaa0-de24-4492-8140-c3d7a159c779", "Comments", true, new[] { "generalInfo" })]
        public string UserComments { get; set; }

        /// <summary>
        /// A plain int, so an unset index reads as 0.
        /// </summary>
        [DbInfo("32207ea2-aaf0-45a2-9c36-b5e297dd5f81", "Index", true, new[] { "generalInfo" })]
        public int MeasurementIndex { get; set; }

        /// <summary>
        /// Not nullable, so an unset date is DateTime.MinValue. Unlike the five properties above
        /// it, this attribute omits the boolean argument.
        /// </summary>
        [DbInfo("63f0b388-30f6-4a22-826f-d9ec7a2b22a8", "dateCreated", new[] { "generalInfo" })]
        public DateTime DateCreated { get; set; }

        [DbInfo("e01530be-b7c3-4af4-b93a-91b5dbabc78d", "instrumentSn", new[] { "generalInfo" })]
        public string InstrumentSn { get; set; }

        /// <summary>
        /// This is the first of the ungrouped measured values; its attribute passes neither a
        /// boolean nor a group array.
        /// </summary>
        [DbInfo("8df1ed28-d44d-421a-961d-45f9d35cdd73", "peak.dn.per.ms.bluehaze")]
        public double? PeakDnPerMs { get; set; }

        [DbInfo("e02206cb-6919-491a-b7f5-53549c19bff7", "peak.dn.bluehaze")]
        public double? PeakDn { get; set; }

        [DbInfo("c15d258d-ad1c-4bdb-8c1f-eff8c5ec4b09", "median.dn.bluehaze")]
        public double? MedianDn { get; set; }

        [DbInfo("d6d41b7a-c8b0-4322-83ad-7c521686fd34", "mean.dn.bluehaze")]
        public double? MeanDn { get; set; }

        [DbInfo("be7f45e8-b7e6-435b-b3aa-80ebd5def356", "p05.dn.bluehaze")]
        public double? P05Dn { get; set; }

        [DbInfo("1da54045-3a26-4ef2-b821-c3052db37734", "p95.dn.bluehaze")]
        public double? P95Dn { get; set; }

        [DbInfo("04f859b4-ded4-4bc8-a921-9cec753dab6f", "dolp.bluehaze")]
        public double? Dolp { get; set; }

        [DbInfo("4b5ff146-8797-4108-ace5-5b131bea1ab6", "mean.bright.dn.bluehaze")]
        public double? MeanBrightDn { get; set; }

        [DbInfo("e054d708-ea08-40cc-9822-ee6b631de9e7", "mean.dark.dn.bluehaze")]
        public double? MeanDarkDn { get; set; }

        [DbInfo("52df2266-4627-4518-9566-8fd8336c1af8", "saturated.fraction.bluehaze")]
        public double? SaturatedFraction { get; set; }

        [DbInfo("731dced1-3b67-4e48-b78b-e2eefd82d651", "exposure.ms.bluehaze", new[] { "acquisition" })]
        public double? ExposureMs { get; set; }

        [DbInfo("1b6980d6-d3ac-48ab-8d7c-acbb6b33ebae", "gain.bluehaze", new[] { "acquisition" })]
        public double? Gain { get; set; }

        [DbInfo("b3274a4a-23bc-4205-9e31-029ade443b76", "average.bluehaze", new[] { "acquisition" })]
        public int? Average { get; set; }

        [DbInfo("2dbf084d-9129-4e33-b9c3-847f7fb32ea2", "axis.max.deg.bluehaze", new[] { "acquisition" })]
        public double? AxisMaxDeg { get; set; }

        [DbInfo("9782b9c3-2ef2-4712-818f-12698723f691", "axis.min.deg.bluehaze", new[] { "acquisition" })]
        public double? AxisMinDeg { get; set; }

        [DbInfo("7a0ce3f4-2289-4410-8f20-b6bbe74c300c", "axis.calibrated.bluehaze", new[] { "acquisition" })]
        public DateTime? AxisCalibrated { get; set; }

        [DbInfo("c3fa3dbf-4491-494a-95f9-059dc6bb7ca3", "analyser.sn.bluehaze", new[] { "acquisition" })]
        public string AnalyserSerial { get; set; }

        /// <summary>
        /// A reference type, so it is null when unset; whoever fills the array decides its length.
        /// </summary>
        [DbInfo("796c4171-c6c8-41e6-9097-0c57b4aa0b82", "roi.square.bluehaze", new[] { "acquisition" })]
        public double[] Roi { get; set; }

        /// <summary>
        /// Has three states: true, false, or null when not set.
        /// </summary>
        [DbInfo("8fedf266-d328-4cea-ae68-6ef1961aaec1", "v.brighter.bluehaze", new[] { "acquisition" })]
        public bool? VerticalIsBrighter { get; set; }

        /// <summary>
        /// All warnings are held in this one string, which is null when nothing was assigned.
        /// </summary>
        [DbInfo("80a66e85-1cfe-4104-acaf-73330844bb46", "warnings.bluehaze", new[] { "acquisition" })]
        public string Warnings { get; set; }

        /// <summary>
        /// Holds encoded image bytes and is null when unset. The attribute's MimeType labels them
        /// as PNG, but this type never inspects the bytes.
        /// </summary>
        [DbInfo("27a75f9c-5a3e-4447-8977-f6a67cf881b6", "image.bluehaze", MimeType = "image/png")]
        public byte[] PreviewImage { get; set; }

        [DbInfo("32f9ed0b-7443-4e0e-929d-a022b251a149", "image.v.raw.bluehaze", MimeType = "image/png")]
        public byte[] VerticalRawImage { get; set; }

        [DbInfo("177c2ca1-4227-4d9e-94e5-6af75d799779", "image.h.raw.bluehaze", MimeType = "image/png")]
        public byte[] HorizontalRawImage { get; set; }
    }
}
