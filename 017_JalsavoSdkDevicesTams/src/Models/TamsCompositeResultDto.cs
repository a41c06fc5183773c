/*
 * Holds one composite measurement result as a flat set of public auto-properties with no behaviour
 * of its own. Newtonsoft.Json fills it from a JSON payload or writes it back out, using the
 * JsonProperty name where one is given and the C# property name otherwise. Every property also
 * carries a DbInfo attribute with a code, a name and one of five group labels (generalInfo,
 * project, base, highgloss, lowgloss), for whatever code reads those attributes. The four
 * byte-array images are kept out of JSON and must be assigned separately, and SourceId gets a
 * fresh value each time an instance is constructed.
 */
using Newtonsoft.Json;
using Jalsavo.Sdk.Devices.Business.Attributes;
using Jalsavo.Sdk.Devices.Business.Models;
using System;
using System.Collections.Generic;

namespace Jalsavo.Sdk.Devices.Tams.Models
{
    /// <summary>
    /// One instance can hold base, high-gloss and low-gloss values at the same time. Any value a
    /// payload leaves out keeps its default, which is null for the nullable numbers, lists and
    /// strings.
    /// </summary>
    public class TamsCompositeResultDto: IResultDto
    {
        /// <summary>
        /// Sample's DbInfo name is "Name", while its JSON key is "Sample", so attribute readers and
        /// JSON see different labels for the same value. In this class, every DbInfo code starting
        /// with M passes the extra true argument, and no other code does.
        /// </summary>
        [DbInfo("MStr0002", "Name", true, "generalInfo")]
        public string Sample { get; set; }

        [DbInfo("MStr0003", "Batch", true, "generalInfo")]
        public string Batch { get; set; }

        /// <summary>
        /// Count is kept as text. Nothing here parses it or checks its format or range.
        /// </summary>
        [DbInfo("MStr0008", "Count", true, "generalInfo")]
        public string Count { get; set; }

        /// <summary>
        /// With no JsonProperty, the JSON key is "ResultType". Newtonsoft matches keys without
        /// regard to case when reading, so "resulttype" also lands here.
        /// </summary>
        [DbInfo("Str0008", "ResultType", "generalInfo")]
        public string ResultType { get; set; }

        [DbInfo("MStr0004", "ModuleIdentifier", true, "generalInfo")]
        public string ModuleId { get; set; }

        [DbInfo("MStr0006", "Comments", true, "generalInfo")]
        public string UserComments { get; set; }

        [DbInfo("Str0001", "instrumentSn", "generalInfo")]
        public string InstrumentSn { get; set; }

        [DbInfo("MStr0009", "Identifier", true, "generalInfo")]
        public string Identifier { get; set; }

        /// <summary>
        /// This is a plain int, not nullable, so a payload that omits the index leaves 0. That
        /// cannot be told apart from a real index of 0.
        /// </summary>
        [DbInfo("MInt0001", "Index", true, "generalInfo")]
        public int MeasurementIndex { get; set; }

        /// <summary>
        /// A non-nullable DateTime: when the "DateCreated" key is missing, the value stays
        /// DateTime.MinValue instead of null. Unlike most generalInfo entries, its DbInfo has no
        /// true argument.
        /// </summary>
        [DbInfo("DT0001", "dateCreated", "generalInfo")]
        public DateTime DateCreated { get; set; }

        /// <summary>
        /// Read from the JSON key "errors". When the key is absent the list stays null, not empty,
        /// so readers must check for null before iterating.
        /// </summary>
        [JsonProperty("errors")]
        [DbInfo("ErrL0001", "errors", "generalInfo")]
        public List<TamsErrorDto> ErrorData { get; set; }

        /// <summary>
        /// JsonIgnore on all four images means Newtonsoft neither reads nor writes them. They stay
        /// null until code assigns the bytes, and a JSON round trip of this object drops them.
        /// </summary>
        [JsonIgnore]
        [DbInfo("Img0001", "surfaceImage", "generalInfo")]
        public byte[] SurfaceImage { get; set; }

        /// <summary>
        /// The two curve images are grouped under "base" together with the C1 values. The surface
        /// and sample images sit in "generalInfo".
        /// </summary>
        [JsonIgnore]
        [DbInfo("Img0002", "curveXImage", "base")]
        public byte[] CurveXImage { get; set; }

        [JsonIgnore]
        [DbInfo("Img0003", "curveYImage", "base")]
        public byte[] CurveYImage { get; set; }

        [JsonIgnore]
        [DbInfo("Img0004", "sampleImage", "generalInfo")]
        public byte[] SampleImage { get; set; }

        #region Metadata

        /// <summary>
        /// Project metadata consists of the serial, the UCID and fifteen title/item string pairs,
        /// all in group "project". Codes for projectSerial, ucid and pairs 1–2 run from Str0002 to
        /// Str0007. Str0008 belongs to ResultType, so pair 3 onward resumes at Str0034. For pair n
        /// ≥ 3 the title code is Str00(28+2n) and the item takes the next code: pair 3 gives
        /// Str0034/Str0035, and pair 15 gives Str0058/Str0059.
        /// </summary>
        [JsonProperty("projectSerial")]
        [DbInfo("Str0002", "projectSerial", "project")]
        public string ProjectSerial { get; set; }

        /// <summary>
        /// The JSON key is "ucid" but the DbInfo name is "uCID". The two differ only in case and
        /// serve different readers, so a change to one does not carry over to the other.
        /// </summary>
        [JsonProperty("ucid")]
        [DbInfo("Str0003", "uCID", "project")]
        public string UCID { get; set; }

        /// <summary>
        /// FieldTitleN and FieldItemN sit side by side with consecutive codes, but nothing here
        /// ties them together. Either one can be set or null on its own.
        /// </summary>
        [JsonProperty("fieldTitle1")]
        [DbInfo("Str0004", "fieldTitle1", "project")]
        public string FieldTitle1 { get; set; }

        [JsonProperty("fieldItem1")]
        [DbInfo("Str0005", "fieldItem1", "project")]
        public string FieldItem1 { get; set; }

        [JsonProperty("fieldTitle2")]
        [DbInfo("Str0006", "fieldTitle2", "project")]
        public string FieldTitle2 { get; set; }

        [JsonProperty("fieldItem2")]
        [DbInfo("Str0007", "fieldItem2", "project")]
        public string FieldItem2 { get; set; }

        [JsonProperty("fieldTitle3")]
        [DbInfo("Str0034", "fieldTitle3", "project")]
        public string FieldTitle3 { get; set; }

        [JsonProperty("fieldItem3")]
        [DbInfo("Str0035", "fieldItem3", "project")]
        public string FieldItem3 { get; set; }

        [JsonProperty("fieldTitle4")]
        [DbInfo("Str0036", "fieldTitle4", "project")]
        public string FieldTitle4 { get; set; }

        [JsonProperty("fieldItem4")]
        [DbInfo("Str0037", "fieldItem4", "project")]
        public string FieldItem4 { get; set; }

        [JsonProperty("fieldTitle5")]
        [DbInfo("Str0038", "fieldTitle5", "project")]
        public string FieldTitle5 { get; set; }

        [JsonProperty("fieldItem5")]
        [DbInfo("Str0039", "fieldItem5", "project")]
        public string FieldItem5 { get; set; }

        [JsonProperty("fieldTitle6")]
        [DbInfo("Str0040", "fieldTitle6", "project")]
        public string FieldTitle6 { get; set; }

        [JsonProperty("fieldItem6")]
        [DbInfo("Str0041", "fieldItem6", "project")]
        public string FieldItem6 { get; set; }

        [JsonProperty("fieldTitle7")]
        [DbInfo("Str0042", "fieldTitle7", "project")]
        public string FieldTitle7 { get; set; }

        [JsonProperty("fieldItem7")]
        [DbInfo("Str0043", "fieldItem7", "project")]
        public string FieldItem7 { get; set; }

        [JsonProperty("fieldTitle8")]
        [DbInfo("Str0044", "fieldTitle8", "project")]
        public string FieldTitle8 { get; set; }

        [JsonProperty("fieldItem8")]
        [DbInfo("Str0045", "fieldItem8", "project")]
        public string FieldItem8 { get; set; }

        [JsonProperty("fieldTitle9")]
        [DbInfo("Str0046", "fieldTitle9", "project")]
        public string FieldTitle9 { get; set; }

        [JsonProperty("fieldItem9")]
        [DbInfo("Str0047", "fieldItem9", "project")]
        public string FieldItem9 { get; set; }

        [JsonProperty("fieldTitle10")]
        [DbInfo("Str0048", "fieldTitle10", "project")]
        public string FieldTitle10 { get; set; }

        [JsonProperty("fieldItem10")]
        [DbInfo("Str0049", "fieldItem10", "project")]
        public string FieldItem10 { get; set; }

        [JsonProperty("fieldTitle11")]
        [DbInfo("Str0050", "fieldTitle11", "project")]
        public string FieldTitle11 { get; set; }

        [JsonProperty("fieldItem11")]
        [DbInfo("Str0051", "fieldItem11", "project")]
        public string FieldItem11 { get; set; }

        [JsonProperty("fieldTitle12")]
        [DbInfo("Str0052", "fieldTitle12", "project")]
        public string FieldTitle12 { get; set; }

        [JsonProperty("fieldItem12")]
        [DbInfo("Str0053", "fieldItem12", "project")]
        public string FieldItem12 { get; set; }

        [JsonProperty("fieldTitle13")]
        [DbInfo("Str0054", "fieldTitle13", "project")]
        public string FieldTitle13 { get; set; }

        [JsonProperty("fieldItem13")]
        [DbInfo("Str0055", "fieldItem13", "project")]
        public string FieldItem13 { get; set; }

        [JsonProperty("fieldTitle14")]
        [DbInfo("Str0056", "fieldTitle14", "project")]
        public string FieldTitle14 { get; set; }

        [JsonProperty("fieldItem14")]
        [DbInfo("Str0057", "fieldItem14", "project")]
        public string FieldItem14 { get; set; }

        [JsonProperty("fieldTitle15")]
        [DbInfo("Str0058", "fieldTitle15", "project")]
        public string FieldTitle15 { get; set; }

        [JsonProperty("fieldItem15")]
        [DbInfo("Str0059", "fieldItem15", "project")]
        public string FieldItem15 { get; set; }
        #endregion

        #region base
        /// <summary>
        /// The JSON key "c-1" contains a hyphen and cannot be a C# identifier, so the mapping lives
        /// only in JsonProperty. Renaming the property keeps payloads readable, but editing the
        /// attribute string does not. Codes Flt0087–Flt0089 come after every highgloss and lowgloss
        /// code.
        /// </summary>
        [JsonProperty("c-1")]
        [DbInfo("Flt0087", "c1", "base")]
        public float? C1 { get; set; }

        [JsonProperty("c-1x")]
        [DbInfo("Flt0088", "c1x", "base")]
        public float? C1X { get; set; }

        [JsonProperty("c-1y")]
        [DbInfo("Flt0089", "c1y", "base")]
        public float? C1Y { get; set; }
        #endregion

        #region high gloss result parameters
        /// <summary>
        /// High-gloss values are nullable floats, so a missing key or a JSON null leaves null,
        /// keeping "not reported" distinct from 0. Codes run in file order from Flt0001 to Flt0034.
        /// After that, Tension, the two dimension lists and PCI take Flt0085, Flt0090, Flt0091 and
        /// Flt0086.
        /// </summary>
        [JsonProperty("contrast")]
        [DbInfo("Flt0001", "contrast", "highgloss")]
        public float? Contrast { get; set; }

        [JsonProperty("sharpness")]
        [DbInfo("Flt0002", "sharpness", "highgloss")]
        public float? Sharpness { get; set; }

        [JsonProperty("sharpnessq")]
        [DbInfo("Flt0003", "sharpnessq", "highgloss")]
        public float? SharpnessQ { get; set; }

        [JsonProperty("waviness")]
        [DbInfo("Flt0004", "waviness", "highgloss")]
        public float? Waviness { get; set; }

        [JsonProperty("dimension")]
        [DbInfo("Flt0005", "dimension", "highgloss")]
        public float? Dimension { get; set; }

        [JsonProperty("quality")]
        [DbInfo("Flt0006", "quality", "highgloss")]
        public float? Quality { get; set; }

        [JsonProperty("harmony")]
        [DbInfo("Flt0007", "harmony", "highgloss")]
        public float? Harmony { get; set; }

        /// <summary>
        /// Each sd_ key mirrors a plain key above (sd_contrast beside contrast, and so on) and has
        /// its own code, Flt0008 to Flt0012. Gloss and DOI follow the same pattern further down.
        /// </summary>
        [JsonProperty("sd_contrast")]
        [DbInfo("Flt0008", "sd_contrast", "highgloss")]
        public float? SD_Contrast { get; set; }

        [JsonProperty("sd_sharpness")]
        [DbInfo("Flt0009", "sd_sharpness", "highgloss")]
        public float? SD_Sharpness { get; set; }

        [JsonProperty("sd_sharpnessq")]
        [DbInfo("Flt0010", "sd_sharpnessq", "highgloss")]
        public float? SD_SharpnessQ { get; set; }

        [JsonProperty("sd_waviness")]
        [DbInfo("Flt0011", "sd_waviness", "highgloss")]
        public float? SD_Waviness { get; set; }

        [JsonProperty("sd_dimension")]
        [DbInfo("Flt0012", "sd_dimension", "highgloss")]
        public float? SD_Dimension { get; set; }

        [JsonProperty("h_val_ok_delta_s_detected")]
        [DbInfo("Flt0013", "h_val_ok_delta_s_detected", "highgloss")]
        public int? H_Val_OK_Delta_S_Detected { get; set; }

        [JsonProperty("c_ref")]
        [DbInfo("Flt0014", "c_ref", "highgloss")]
        public float? C_Ref { get; set; }

        [JsonProperty("s_ref")]
        [DbInfo("Flt0015", "s_ref", "highgloss")]
        public float? S_Ref { get; set; }

        [JsonProperty("sq_ref")]
        [DbInfo("Flt0016", "sq_ref", "highgloss")]
        public float? SQ_Ref { get; set; }

        [JsonProperty("w_ref")]
        [DbInfo("Flt0017", "w_ref", "highgloss")]
        public float? W_Ref { get; set; }

        [JsonProperty("d_ref")]
        [DbInfo("Flt0018", "d_ref", "highgloss")]
        public float? D_Ref { get; set; }

        [JsonProperty("htq")]
        [DbInfo("Flt0019", "htq", "highgloss")]
        public float? HTQ { get; set; }

        [JsonProperty("vtq")]
        [DbInfo("Flt0020", "vtq", "highgloss")]
        public float? VTQ { get; set; }

        [JsonProperty("hw")]
        [DbInfo("Flt0021", "hw", "highgloss")]
        public float? HW { get; set; }

        [JsonProperty("vw")]
        [DbInfo("Flt0022", "vw", "highgloss")]
        public float? VW { get; set; }

        /// <summary>
        /// OTF is read from a JSON array of numbers and stays null if the key is absent. Its
        /// elements are non-nullable floats, so a null inside the array makes Newtonsoft raise an
        /// error instead of storing a gap.
        /// </summary>
        [JsonProperty("otf")]
        [DbInfo("Flt0023", "otf", "highgloss")]
        public List<float> OTF { get; set; }

        [JsonProperty("hli")]
        [DbInfo("Flt0024", "hli", "highgloss")]
        public float? HLI { get; set; }

        [JsonProperty("vli")]
        [DbInfo("Flt0025", "vli", "highgloss")]
        public float? VLI { get; set; }

        [JsonProperty("std_dev_hw")]
        [DbInfo("Flt0026", "std_dev_hw", "highgloss")]
        public float? Std_Dev_HW { get; set; }

        [JsonProperty("std_dev_vw")]
        [DbInfo("Flt0027", "std_dev_vw", "highgloss")]
        public float? Std_Dev_VW { get; set; }

        [JsonProperty("waviness_raw")]
        [DbInfo("Flt0028", "waviness_raw", "highgloss")]
        public float? Waviness_Raw { get; set; }

        [JsonProperty("longwave")]
        [DbInfo("Flt0029", "longwave", "highgloss")]
        public float? LongWave { get; set; }

        [JsonProperty("shortwave")]
        [DbInfo("Flt0030", "shortwave", "highgloss")]
        public float? ShortWave { get; set; }

        [JsonProperty("gloss")]
        [DbInfo("Flt0031", "gloss", "highgloss")]
        public float? Gloss { get; set; }

        [JsonProperty("sd_gloss")]
        [DbInfo("Flt0032", "sd_gloss", "highgloss")]
        public float? SD_Gloss { get; set; }

        [JsonProperty("doi")]
        [DbInfo("Flt0033", "doi", "highgloss")]
        public float? DOI { get; set; }

        [JsonProperty("sd_doi")]
        [DbInfo("Flt0034", "sd_doi", "highgloss")]
        public float? SD_DOI { get; set; }

        [JsonProperty("tension")]
        [DbInfo("Flt0085", "tension", "highgloss")]
        public float? Tension { get; set; }

        /// <summary>
        /// DimensionWavelengths and DimensionSpectrum are separate lists. Nothing here checks that
        /// they have the same length, so code that pairs them by index has to check this itself.
        /// </summary>
        [JsonProperty("dim_wavelength_mm")]
        [DbInfo("Flt0090", "dim_wavelength_mm", "highgloss")]
        public List<float> DimensionWavelengths { get; set; }

        [JsonProperty("dim_spectrum_csf")]
        [DbInfo("Flt0091", "dim_spectrum_csf", "highgloss")]
        public List<float> DimensionSpectrum { get; set; }

        [JsonProperty("pci")]
        [DbInfo("Flt0086", "pci", "highgloss")]
        public float? PCI { get; set; }
        #endregion

        #region low gloss result parameters
        /// <summary>
        /// Low-gloss starts with OpticalRa and OpticalRq at Flt0035–Flt0036. Twelve suffix groups
        /// follow: 0p8, 1to5, 1to10, a, b, c, d, e, lw, sw, 1, 2. Each group holds Sa, RaX, RaY and
        /// RSM, in that order, on four consecutive codes. Group k, counting from 0, starts at
        /// Flt00(37+4k): 0p8 covers 37–40, sw (k = 9) covers 73–76, and 2 (k = 11) ends at 84.
        /// </summary>
        [JsonProperty("opticalra")]
        [DbInfo("Flt0035", "opticalra", "lowgloss")]
        public float? OpticalRa { get; set; }

        [JsonProperty("opticalrq")]
        [DbInfo("Flt0036", "opticalrq", "lowgloss")]
        public float? OpticalRq { get; set; }

        /// <summary>
        /// These JSON keys are all lower case, while the property names mix case (RaX_0p8 for
        /// "rax_0p8"). The payload must match the JsonProperty string, not the property name.
        /// </summary>
        [JsonProperty("sa_0p8")]
        [DbInfo("Flt0037", "sa_0p8", "lowgloss")]
        public float? Sa_0p8 { get; set; }

        [JsonProperty("rax_0p8")]
        [DbInfo("Flt0038", "rax_0p8", "lowgloss")]
        public float? RaX_0p8 { get; set; }

        [JsonProperty("ray_0p8")]
        [DbInfo("Flt0039", "ray_0p8", "lowgloss")]
        public float? RaY_0p8 { get; set; }


        [JsonProperty("rsm_0p8")]
        [DbInfo("Flt0040", "rsm_0p8", "lowgloss")]
        public float? RSM_0p8 { get; set; }

        [JsonProperty("sa_1to5")]
        [DbInfo("Flt0041", "sa_1to5", "lowgloss")]
        public float? Sa_1to5 { get; set; }

        [JsonProperty("rax_1to5")]
        [DbInfo("Flt0042", "rax_1to5", "lowgloss")]
        public float? RaX_1to5 { get; set; }

        [JsonProperty("ray_1to5")]
        [DbInfo("Flt0043", "ray_1to5", "lowgloss")]
        public float? RaY_1to5 { get; set; }

        [JsonProperty("rsm_1to5")]
        [DbInfo("Flt0044", "rsm_1to5", "lowgloss")]
        public float? RSM_1to5 { get; set; }

        [JsonProperty("sa_1to10")]
        [DbInfo("Flt0045", "sa_1to10", "lowgloss")]
        public float? Sa_1to10 { get; set; }

        [JsonProperty("rax_1to10")]
        [DbInfo("Flt0046", "rax_1to10", "lowgloss")]
        public float? RaX_1to10 { get; set; }

        [JsonProperty("ray_1to10")]
        [DbInfo("Flt0047", "ray_1to10", "lowgloss")]
        public float? RaY_1to10 { get; set; }

        [JsonProperty("rsm_1to10")]
        [DbInfo("Flt0048", "rsm_1to10", "lowgloss")]
        public float? RSM_1to10 { get; set; }

        [JsonProperty("sa_a")]
        [DbInfo("Flt0049", "sa_a", "lowgloss")]
        public float? Sa_A { get; set; }

        [JsonProperty("rax_a")]
        [DbInfo("Flt0050", "rax_a", "lowgloss")]
        public float? RaX_A { get; set; }

        [JsonProperty("ray_a")]
        [DbInfo("Flt0051", "ray_a", "lowgloss")]
        public float? RaY_A { get; set; }

        [JsonProperty("rsm_a")]
        [DbInfo("Flt0052", "rsm_a", "lowgloss")]
        public float? RSM_A { get; set; }

        [JsonProperty("sa_b")]
        [DbInfo("Flt0053", "sa_b", "lowgloss")]
        public float? Sa_B { get; set; }

        [JsonProperty("rax_b")]
        [DbInfo("Flt0054", "rax_b", "lowgloss")]
        public float? RaX_B { get; set; }

        [JsonProperty("ray_b")]
        [DbInfo("Flt0055", "ray_b", "lowgloss")]
        public float? RaY_B { get; set; }

        [JsonProperty("rsm_b")]
        [DbInfo("Flt0056", "rsm_b", "lowgloss")]
        public float? RSM_B { get; set; }

        [JsonProperty("sa_c")]
        [DbInfo("Flt0057", "sa_c", "lowgloss")]
        public float? Sa_C { get; set; }

        [JsonProperty("rax_c")]
        [DbInfo("Flt0058", "rax_c", "lowgloss")]
        public float? RaX_C { get; set; }

        [JsonProperty("ray_c")]
        [DbInfo("Flt0059", "ray_c", "lowgloss")]
        public float? RaY_C { get; set; }

        [JsonProperty("rsm_c")]
        [DbInfo("Flt0060", "rsm_c", "lowgloss")]
        public float? RSM_C { get; set; }

        [JsonProperty("sa_d")]
        [DbInfo("Flt0061", "sa_d", "lowgloss")]
        public float? Sa_D { get; set; }

        [JsonProperty("rax_d")]
        [DbInfo("Flt0062", "rax_d", "lowgloss")]
        public float? RaX_D { get; set; }

        [JsonProperty("ray_d")]
        [DbInfo("Flt0063", "ray_d", "lowgloss")]
        public float? RaY_D { get; set; }

        [JsonProperty("rsm_d")]
        [DbInfo("Flt0064", "rsm_d", "lowgloss")]
        public float? RSM_D { get; set; }

        [JsonProperty("sa_e")]
        [DbInfo("Flt0065", "sa_e", "lowgloss")]
        public float? Sa_E { get; set; }

        [JsonProperty("rax_e")]
        [DbInfo("Flt0066", "rax_e", "lowgloss")]
        public float? RaX_E { get; set; }

        [JsonProperty("ray_e")]
        [DbInfo("Flt0067", "ray_e", "lowgloss")]
        public float? RaY_E { get; set; }

        [JsonProperty("rsm_e")]
        [DbInfo("Flt0068", "rsm_e", "lowgloss")]
        public float? RSM_E { get; set; }

        [JsonProperty("sa_lw")]
        [DbInfo("Flt0069", "sa_lw", "lowgloss")]
        public float? Sa_Lw { get; set; }

        [JsonProperty("rax_lw")]
        [DbInfo("Flt0070", "rax_lw", "lowgloss")]
        public float? RaX_Lw { get; set; }

        [JsonProperty("ray_lw")]
        [DbInfo("Flt0071", "ray_lw", "lowgloss")]
        public float? RaY_Lw { get; set; }

        [JsonProperty("rsm_lw")]
        [DbInfo("Flt0072", "rsm_lw", "lowgloss")]
        public float? RSM_Lw { get; set; }

        [JsonProperty("sa_sw")]
        [DbInfo("Flt0073", "sa_sw", "lowgloss")]
        public float? Sa_Sw { get; set; }

        [JsonProperty("rax_sw")]
        [DbInfo("Flt0074", "rax_sw", "lowgloss")]
        public float? RaX_Sw { get; set; }

        [JsonProperty("ray_sw")]
        [DbInfo("Flt0075", "ray_sw", "lowgloss")]
        public float? RaY_Sw { get; set; }

        [JsonProperty("rsm_sw")]
        [DbInfo("Flt0076", "rsm_sw", "lowgloss")]
        public float? RSM_Sw { get; set; }

        /// <summary>
        /// Suffixes 1 and 2 close the low-gloss run at Flt0077–Flt0084. A further group in this
        /// pattern would start at Flt0085, which Tension already uses.
        /// </summary>
        [JsonProperty("sa_1")]
        [DbInfo("Flt0077", "sa_1", "lowgloss")]
        public float? Sa_1 { get; set; }

        [JsonProperty("rax_1")]
        [DbInfo("Flt0078", "rax_1", "lowgloss")]
        public float? RaX_1 { get; set; }

        [JsonProperty("ray_1")]
        [DbInfo("Flt0079", "ray_1", "lowgloss")]
        public float? RaY_1 { get; set; }

        [JsonProperty("rsm_1")]
        [DbInfo("Flt0080", "rsm_1", "lowgloss")]
        public float? RSM_1 { get; set; }

        [JsonProperty("sa_2")]
        [DbInfo("Flt0081", "sa_2", "lowgloss")]
        public float? Sa_2 { get; set; }

        [JsonProperty("rax_2")]
        [DbInfo("Flt0082", "rax_2", "lowgloss")]
        public float? RaX_2 { get; set; }

        [JsonProperty("ray_2")]
        [DbInfo("Flt0083", "ray_2", "lowgloss")]
        public float? RaY_2 { get; set; }

        [JsonProperty("rsm_2")]
        [DbInfo("Flt0084", "rsm_2", "lowgloss")]
        public float? RSM_2 { get; set; }
        #endregion

        /// <summary>
        /// Read from the nested "map_plot_data" value into a _3DPlotData and left null when the key
        /// is absent. It is the only property with a Pd3D code.
        /// </summary>
        [JsonProperty("map_plot_data")]
        [DbInfo("Pd3D0001", "map_plot_data", "generalInfo")]
        public _3DPlotData MapPlotData { get; set; }

        /// <summary>
        /// The initializer runs on every construction, including when Newtonsoft creates the object
        /// before filling it. Each instance therefore starts with the 32 hex characters of a new
        /// Guid with its four hyphens removed: for example, "3f2504e0-4f89-11d3-9a0c-0305e82c3301"
        /// becomes "3f2504e04f8911d39a0c0305e82c3301". A "SourceId" key in the JSON overwrites it;
        /// without one, two reads of the same payload produce different ids.
        /// </summary>
        [DbInfo("MStr0001", "SourceIdentifier", true, "generalInfo")]
        public string SourceId { get; set; } = Guid.NewGuid().ToString().Replace("-", "");
    }
}
