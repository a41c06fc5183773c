/*
 * Holds one combined measurement result as a flat set of auto-properties, with no methods.
 * Newtonsoft fills scalar, list, point and plot values from snake_case JSON keys, while every
 * byte-array image and the metadata dictionaries are marked JsonIgnore and must be assigned by
 * other code after deserialization. Almost every property also carries a DbInfo tag with a code, a
 * stored name and one group label, and four nested DTOs are tagged DbContainer. Construction
 * supplies defaults first: a new source id, a creation time, an empty error list, the nested DTOs,
 * fixed-size LED image lists and empty metadata dictionaries. JSON then overwrites only the keys
 * it contains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.Sdk.Devices.Aesthetix.Business.Converters;
using Jalsavo.Sdk.Devices.Aesthetix.Models;
using Jalsavo.Sdk.Devices.Business.Attributes;
using Jalsavo.Sdk.Devices.Business.Models;

namespace Jalsavo.Sdk.Devices.Aesthetix.Models
{

    /// <summary>
    /// Newtonsoft builds instances through the implicit parameterless constructor, so the property
    /// initializers further down always run before any JSON value is applied. A property whose key
    /// is missing from the JSON keeps its initializer value, or its type default where there is
    /// none.
    /// </summary>
    public class AesthetixCompositeResultDto : IResultDto
    {
        /// <summary>
        /// DATABASE STRING PROPERTIES
        /// </summary>
        #region Database String Properties

        [DbInfo("MStr0002", "Name", true, new[] { "generalInfo" })]
        public string Sample { get; set; }

        /// <summary>
        /// The DbInfo attributes that pass the extra true argument are exactly the six with codes
        /// starting with M: Sample, Batch, ModuleId, UserComments, MeasurementIndex and SourceId.
        /// InstrumentSn and every other tag omit it. Several of these stored names differ from the
        /// C# names, for example Sample is stored as "Name" and UserComments as "Comments".
        /// </summary>
        [DbInfo("MStr0001", "Batch", true, new[] { "generalInfo" })]
        public string Batch { get; set; }

        /// <summary>
        /// These general-info properties have no JsonProperty, so with default Newtonsoft settings
        /// their JSON keys are the C# names themselves ("ModuleId", "Batch"), not the snake_case
        /// style used further down.
        /// </summary>
        [DbInfo("MStr0006", "ModuleIdentifier", true, new[] { "generalInfo" })]
        public string ModuleId { get; set; }

        [DbInfo("MStr0003", "Comments", true, new[] { "generalInfo" })]
        public string UserComments { get; set; }

        /// <summary>
        /// Non-nullable, so a JSON document without this key leaves it at 0, which cannot be told
        /// apart from a real index of 0.
        /// </summary>
        [DbInfo("MInt0001", "Index", true, new[] { "generalInfo" })]
        public int MeasurementIndex { get; set; }

        /// <summary>
        /// Unlike the M-coded tags above, this one has no true argument, although it shares the
        /// generalInfo group with them.
        /// </summary>
        [DbInfo("Str0001", "instrumentSn", new[] { "generalInfo" })]
        public string InstrumentSn { get; set; }

        /// <summary>
        /// Sits in the string region but is an array with a JSON key and no DbInfo tag, so it takes
        /// part in serialization only.
        /// </summary>
        [JsonProperty("image_names")]
        public string[] ImageNames { get; set; }

        #endregion Database String Properties

        /// <summary>
        /// DATABASE IMAGE PROPERTIES
        /// </summary>
        #region Database Image Properties

        [JsonIgnore]
        [DbInfo("Img0001", "sampleImage", new[] { "generalInfo" })]
        public byte[] SampleImage { get; set; }

        /// <summary>
        /// Each image below is JsonIgnore: Newtonsoft neither writes nor reads it, so it stays null
        /// after deserialization until code assigns the bytes directly. Group labels follow the
        /// measurement kind, so the scratch overlays share "scratch" even though their codes are
        /// not consecutive (Img0002, Img0004, Img0010).
        /// </summary>
        [JsonIgnore]
        [DbInfo("Img0002", "scratchOverlay", new[] { "scratch" })]
        public byte[] ScratchOverlay { get; set; }

        [JsonIgnore]
        [DbInfo("Img0003", "scratchImage", new[] { "scratch" })]
        public byte[] ScratchImage { get; set; }

        [JsonIgnore]
        [DbInfo("Img0004", "scratchVerticalOverlay", new[] { "scratch" })]
        public byte[] ScratchVerticalOverlay { get; set; }

        [JsonIgnore]
        [DbInfo("Img0005", "crossCutImage", new[] { "crossCut" })]
        public byte[] CrossCutImage { get; set; }

        [JsonIgnore]
        [DbInfo("Img0006", "crossCutFullOverlay", new[] { "crossCut" })]
        public byte[] CrossCutFullOverlay { get; set; }

        [JsonIgnore]
        [DbInfo("Img0007", "crossCutFoundOverlay", new[] { "crossCut" })]
        public byte[] CrossCutFoundOverlay { get; set; }

        [JsonIgnore]
        [DbInfo("Img0008", "surfaceImage", new[] { "generalInfo" })]
        public byte[] SurfaceImage { get; set; }

        [JsonIgnore]
        [DbInfo("Img0009", "sparkleAlbedoImage", new[] { "sparkle" })]
        public byte[] SparkleAlbedoImage { get; set; }

        [JsonIgnore]
        [DbInfo("Img0010", "scratchHorizontalOverlay", new[] { "scratch" })]
        public byte[] ScratchHorizontalOverlay { get; set; }

        /// <summary>
        /// Tagged with the "texture" group together with the LED shade images and the cell and
        /// watershed values, not with a group of its own.
        /// </summary>
        [JsonIgnore]
        [DbInfo("Img0012", "cellOverlay", new[] { "texture" })]
        public byte[] CellOverlay { get; set; }

        [JsonIgnore]
        [DbInfo("Img0013", "wavinessImage", new[] { "waviness" })]
        public byte[] WavinessImage { get; set; }

        [JsonIgnore]
        [DbInfo("Img0014", "spotImage", new[] { "generalInfo" })]
        public byte[] SpotImage { get; set; }

        /// <summary>
        /// The bloom images are filed under "generalInfo", while the bloom measurement values live
        /// in the separate BloomData container further down.
        /// </summary>
        [JsonIgnore]
        [DbInfo("Img0015", "bloomImage", new[] { "generalInfo" })]
        public byte[] BloomImage { get; set; }

        [JsonIgnore]
        [DbInfo("Img0016", "bloomOverlayRImage", new[] { "generalInfo" })]
        public byte[] BloomOverlayRImage { get; set; }

        [JsonIgnore]
        [DbInfo("Img0017", "bloomOverlayGImage", new[] { "generalInfo" })]
        public byte[] BloomOverlayGImage { get; set; }

        [JsonIgnore]
        [DbInfo("Img0018", "bloomOverlayBImage", new[] { "generalInfo" })]
        public byte[] BloomOverlayBImage { get; set; }

        [JsonIgnore]
        [DbInfo("Img0019", "drillImage", new[] { "drill" })]
        public byte[] DrillImage { get; set; }

        [JsonIgnore]
        [DbInfo("Img0020", "drillOverlayImage", new[] { "drill" })]
        public byte[] DrillOverlayImage { get; set; }

        /// <summary>
        /// These two images carry only JsonIgnore and no DbInfo, so nothing in this class
        /// serializes or tags them; they hold bytes in memory for whoever sets them.
        /// </summary>
        [JsonIgnore]
        public byte[] ShapeImageOriginal { get; set; }
        [JsonIgnore]
        public byte[] HdrImageOriginal { get; set; }

        /// <summary>
        /// Although it sits in the image region, this dictionary has a JSON key and no JsonIgnore,
        /// so unlike the byte arrays it is read from and written to JSON. It stays null when the
        /// key is absent.
        /// </summary>
        [JsonProperty("exposure_times")]
        public Dictionary<string, int> ExposureTimes { get; set; }

        #endregion Database Image Properties

        /// <summary>
        /// DATABASE INT PROPERTIES
        /// </summary>
        #region Database Int Properties

        [JsonProperty("scratch_sensitivity")]
        [DbInfo("Enu0001", "scratchSensitivity", new[] { "scratch" })]
        public AesthetixScratchSensitivity? ScratchSensitivity { get; set; }

        /// <summary>
        /// The nullable value types here and in the double regions stay null when their key is
        /// missing, so null means not reported, while 0 is a genuine reading.
        /// </summary>
        [JsonProperty("cell_number")]
        [DbInfo("Int0001", "cellNumber", new[] { "texture" })]
        public int? CellNumber { get; set; }

        /// <summary>
        /// Stored under the scratch group as "spotMaskRadius", although its JSON key is
        /// "spot_radius".
        /// </summary>
        [JsonProperty("spot_radius")]
        [DbInfo("Int0002", "spotMaskRadius", new[] { "scratch" })]
        public int? SpotRadius { get; set; }
        #endregion Database Int Properties

        /// <summary>
        /// DATABASE INT LIST PROPERTIES
        /// </summary>
        #region Database Int List Properties

        [JsonProperty("sparkle_density")]
        [DbInfo("IntL0001", "sparkleDensity", new[] { "sparkle" })]
        public List<int> SparkleDensity { get; set; }

        #endregion Database Int List Properties

        /// <summary>
        /// DATABASE DOUBLE PROPERTIES
        /// </summary>
        #region Database Double Properties

        [JsonProperty("gloss")]
        [DbInfo("Dbl0006", "glossValue", new[] { "gloss" })]
        public double? GlossValue { get; set; }

        [JsonProperty("visual_gloss")]
        [DbInfo("Dbl0007", "visualGlossValue", new[] { "gloss" })]
        public double? VisualGlossValue { get; set; }

        [JsonProperty("sharpness")]
        [DbInfo("Dbl0008", "sharpnessValue", new[] { "sharpness" })]
        public double? SharpnessValue { get; set; }

        /// <summary>
        /// The JSON key "loghaze" has no underscore, unlike "log_haze_c" used by LogHazeCValue
        /// below. Each must match the incoming key exactly as written.
        /// </summary>
        [JsonProperty("loghaze")]
        [DbInfo("Dbl0009", "logHazeValue", new[] { "haze" })]
        public double? LogHazeValue { get; set; }

        [JsonProperty("mc_doi")]
        [DbInfo("Dbl0013", "mcDoi", new[] { "haze" })]
        public double? McDoi { get; set; }

        [JsonProperty("cross_cut_percent")]
        [DbInfo("Dbl0017", "crossCutPercent", new[] { "crossCut" })]
        public double? CrossCutPercent { get; set; }

        [JsonProperty("sparkle_graininess")]
        [DbInfo("Dbl0018", "sparkleGraininess", new[] { "sparkle" })]
        public double? SparkleGraininess { get; set; }

        [JsonProperty("cell_amplitude")]
        [DbInfo("Dbl0019", "cellAmplitude", new[] { "texture" })]
        public double? CellAmplitude { get; set; }

        [JsonProperty("cell_size")]
        [DbInfo("Dbl0021", "cellSize", new[] { "texture" })]
        public double? CellSize { get; set; }

        [JsonProperty("waviness")]
        [DbInfo("Dbl0034", "wavinessValue", new[] { "waviness" })]
        public double? Waviness { get; set; }

        [JsonProperty("pci_waviness")]
        [DbInfo("Dbl0035", "pciWaviness", new[] { "waviness" })]
        public double? PciWaviness { get; set; }

        [JsonProperty("tension")]
        [DbInfo("Dbl0036", "tension", new[] { "waviness" })]
        public double? Tension { get; set; }

        /// <summary>
        /// Newtonsoft writes the key as upper-case "RIQ". When reading, it falls back to a
        /// case-insensitive name match, so a lower-case "riq" would also bind here.
        /// </summary>
        [JsonProperty("RIQ")]
        [DbInfo("Dbl0041", "riq", new[] { "sharpness" })]
        public double? Riq { get; set; }

        #endregion Database Double Properties

        /// <summary>
        /// DATABASE DOUBLE LIST PROPERTIES
        /// </summary>
        #region Database Double List Properties

        [JsonProperty("surface_colour")]
        [DbInfo("DblL0003", "surfaceRgbMean", new[] { "color" })]
        public List<double> SurfaceRgbMean { get; set; }

        /// <summary>
        /// Nothing here fixes the list length. Whatever count the JSON array has is kept, and a
        /// missing key leaves null rather than an empty list.
        /// </summary>
        [JsonProperty("sparkle_rgb_10")]
        [DbInfo("DblL0014", "sparkleRgb10", new[] { "sparkle" })]
        public List<double> SparkleRgb10 { get; set; }

        [JsonProperty("sparkle_rgb_45")]
        [DbInfo("DblL0005", "sparkleRgb45", new[] { "sparkle" })]
        public List<double> SparkleRgb45 { get; set; }

        /// <summary>
        /// Each of these four is a list of lists read from nested JSON arrays. The inner lists are
        /// independent, so their lengths may differ from one another.
        /// </summary>
        [JsonProperty("sparkle_visibility_array")]
        [DbInfo("DblLL0001", "sparkleVisibilityArray", new[] { "sparkle" })]
        public List<List<double>> SparkleVisibilityArray { get; set; }

        [JsonProperty("sparkle_area_array")]
        [DbInfo("DblLL0002", "sparkleAreaArray", new[] { "sparkle" })]
        public List<List<double>> SparkleAreaArray { get; set; }

        [JsonProperty("sparkle_brightness_array")]
        [DbInfo("DblLL0003", "sparkleBrightnessArray", new[] { "sparkle" })]
        public List<List<double>> SparkleBrightnessArray { get; set; }

        [JsonProperty("sparkle_hue_array")]
        [DbInfo("DblLL0004", "sparkleHueArray", new[] { "sparkle" })]
        public List<List<double>> SparkleHueArray { get; set; }

        #endregion Database Double List Properties


        /// <summary>
        /// From here to Gloss3DPlotData the properties sit outside any region, whatever their type,
        /// so region names are no guide to where a field is declared.
        /// </summary>
        [JsonProperty("scratch_selection")]
        [DbInfo("Dbl0005", "scratchSelection", new[] { "scratch" })]
        public double? ScratchSelection { get; set; }

        [JsonProperty("log_haze_c")]
        [DbInfo("Dbl0010", "logHazeCValue", new[] { "haze" })]
        public double? LogHazeCValue { get; set; }

        [JsonProperty("haze_c")]
        [DbInfo("Dbl0011", "hazeCValue", new[] { "haze" })]
        public double? HazeCValue { get; set; }

        [JsonProperty("contrast_haze")]
        [DbInfo("Dbl0012", "contrastHazeValue", new[] { "haze" })]
        public double? ContrastHazeValue { get; set; }

        [JsonProperty("visual_contrast")]
        [DbInfo("Dbl0014", "visualContrastValue", new[] { "haze" })]
        public double? VisualContrastValue { get; set; }

        [JsonProperty("visual_haze_indoors")]
        [DbInfo("Dbl0015", "visualHazeIndoorsValue", new[] { "haze" })]
        public double? VisualHazeIndoorsValue { get; set; }

        [JsonProperty("visual_haze_outside")]
        [DbInfo("Dbl0016", "visualHazeOutsideValue", new[] { "haze" })]
        public double? VisualHazeOutsideValue { get; set; }

        [JsonProperty("cell_max")]
        [DbInfo("Dbl0022", "cellMax", new[] { "texture" })]
        public double? CellMax { get; set; }

        [JsonProperty("cell_min")]
        [DbInfo("Dbl0023", "cellMin", new[] { "texture" })]
        public double? CellMin { get; set; }

        /// <summary>
        /// The C# name, JSON key and stored name all differ in form ("CellStd", "cell_std_dev",
        /// "cellStdDev"). Renaming any one of them does not change the other two.
        /// </summary>
        [JsonProperty("cell_std_dev")]
        [DbInfo("Dbl0024", "cellStdDev", new[] { "texture" })]
        public double? CellStd { get; set; }

        [JsonProperty("hill_size")]
        [DbInfo("Dbl0025", "hillSize", new[] { "texture" })]
        public double? HillSize { get; set; }

        [JsonProperty("fill_factor")]
        [DbInfo("Dbl0026", "fillFactor", new[] { "texture" })]
        public double? FillFactor { get; set; }

        [JsonProperty("texture_r")]
        [DbInfo("Dbl0027", "textureR", new[] { "texture" })]
        public double? TextureR { get; set; }

        [JsonProperty("texture_rc")]
        [DbInfo("Dbl0028", "textureRc", new[] { "texture" })]
        public double? TextureRc { get; set; }

        [JsonProperty("texture_rv")]
        [DbInfo("Dbl0029", "textureRv", new[] { "texture" })]
        public double? TextureRv { get; set; }

        [JsonProperty("texture_rh")]
        [DbInfo("Dbl0030", "textureRh", new[] { "texture" })]
        public double? TextureRh { get; set; }

        /// <summary>
        /// The JSON key and stored name both say "roughness_sa"/"roughnessSa" while the property is
        /// RoughnessStd, so search by the key when tracing this value.
        /// </summary>
        [JsonProperty("roughness_sa")]
        [DbInfo("Dbl0031", "roughnessSa", new[] { "texture" })]
        public double? RoughnessStd { get; set; }

        [JsonProperty("watershed_morphology")]
        [DbInfo("Dbl0032", "watershedMorphology", new[] { "texture" })]
        public double? WatershedMorphology { get; set; }

        [JsonProperty("watershed_selection_percent")]
        [DbInfo("Dbl0033", "watershedSelectionPercent", new[] { "texture" })]
        public double? WatershedSelectionPercent { get; set; }

        /// <summary>
        /// CIE values are grouped as "surface", whereas the surface RGB mean above is grouped as
        /// "color".
        /// </summary>
        [JsonProperty("cie_l")]
        [DbInfo("Dbl0037", "cieL", new[] { "surface" })]
        public double? CieL { get; set; }

        [JsonProperty("cie_y")]
        [DbInfo("Dbl0038", "cieY", new[] { "surface" })]
        public double? CieY { get; set; }

        [JsonProperty("watershed_threshold")]
        [DbInfo("Dbl0039", "watershedThreshold", new[] { "texture" })]
        public double? WatershedThreshold { get; set; }

        [JsonProperty("rspec")]
        [DbInfo("Dbl0040", "rspec", new[] { "haze" })]
        public double? RSpec { get; set; }

        [JsonProperty("scratch_length")]
        [DbInfo("DblL0001", "scratchLength", new[] { "scratch" })]
        public List<double> ScratchLength { get; set; }

        [JsonProperty("scratch_visibility")]
        [DbInfo("DblL0002", "scratchVisibility", new[] { "scratch" })]
        public List<double> ScratchVisibility { get; set; }

        [JsonProperty("sparkle_visibility_mean")]
        [DbInfo("DblL0006", "sparkleVisibilityMean", new[] { "sparkle" })]
        public List<double> SparkleVisibilityMean { get; set; }

        [JsonProperty("sparkle_area_mean")]
        [DbInfo("DblL0007", "sparkleAreaMean", new[] { "sparkle" })]
        public List<double> SparkleAreaMean { get; set; }

        [JsonProperty("scratch_length_mean")]
        [DbInfo("DblL0008", "scratchLengthMean", new[] { "scratch" })]
        public List<double> ScratchLengthMean { get; set; }

        /// <summary>
        /// Counts are held as doubles in a list. A JSON integer such as 3 binds as 3.0 without
        /// loss.
        /// </summary>
        [JsonProperty("scratch_count")]
        [DbInfo("DblL0009", "scratchCount", new[] { "scratch" })]
        public List<double> ScratchCount { get; set; }

        [JsonProperty("scratch_area")]
        [DbInfo("DblL0010", "scratchArea", new[] { "scratch" })]
        public List<double> ScratchArea { get; set; }

        [JsonProperty("scratch_visibility_mean")]
        [DbInfo("DblL0011", "scratchVisibilityMean", new[] { "scratch" })]
        public List<double> ScratchVisibilityMean { get; set; }

        [JsonProperty("sparkle_monochrome")]
        [DbInfo("DblL0012", "sparkleMonochrome", new[] { "sparkle" })]
        public List<double> SparkleMonochrome { get; set; }

        [JsonProperty("sparkle_brightness_mean")]
        [DbInfo("DblL0013", "sparkleBrightnessMean", new[] { "sparkle" })]
        public List<double> SparkleBrightnessMean { get; set; }

        /// <summary>
        /// Stored as free strings. Nothing in this class checks that the class label is one of a
        /// known set.
        /// </summary>
        [JsonProperty("cross_cut_class_astm")]
        [DbInfo("Str0002", "crossCutClassAstm", new[] { "crossCut" })]
        public string CrossCutClassAstm { get; set; }

        [JsonProperty("cross_cut_class_iso")]
        [DbInfo("Str0003", "crossCutClassIso", new[] { "crossCut" })]
        public string CrossCutClassIso { get; set; }

        [JsonProperty("map_size")]
        [DbInfo("Str0004", "mapSize", new[] { "texture" })]
        public string MapSize { get; set; }

        /// <summary>
        /// A single point read with Newtonsoft's default object handling, unlike the point lists
        /// below, which go through a custom converter.
        /// </summary>
        [JsonProperty("COM")]
        [DbInfo("P0001", "comPixelCoord", new[] { "gloss" })]
        public AesthetixPointDto ComPixelCoord { get; set; }

        /// <summary>
        /// These six region lists each use ConstructPointArrayFromDictionaryConverter instead of
        /// default list handling. Any change to how these keys are shaped in JSON has to be made in
        /// that converter, not here.
        /// </summary>
        [JsonProperty("gloss_roi")]
        [DbInfo("PA0001", "glossRoiCoords", new[] { "gloss" })]
        [JsonConverter(typeof(ConstructPointArrayFromDictionaryConverter))]
        public List<AesthetixPointDto> GlossRoiCoords { get; set; }

        [JsonProperty("haze_top_roi")]
        [DbInfo("PA0002", "hazeTopRoiCoords", new[] { "haze" })]
        [JsonConverter(typeof(ConstructPointArrayFromDictionaryConverter))]
        public List<AesthetixPointDto> HazeTopRoiCoords { get; set; }

        [JsonProperty("haze_bottom_roi")]
        [DbInfo("PA0003", "hazeBottomRoiCoords", new[] { "haze" })]
        [JsonConverter(typeof(ConstructPointArrayFromDictionaryConverter))]
        public List<AesthetixPointDto> HazeBottomRoiCoords { get; set; }

        [JsonProperty("mc_top_roi")]
        [DbInfo("PA0004", "mcHazeTopRoiCoords", new[] { "haze" })]
        [JsonConverter(typeof(ConstructPointArrayFromDictionaryConverter))]
        public List<AesthetixPointDto> McHazeTopRoiCoords { get; set; }

        [JsonProperty("mc_roi")]
        [DbInfo("PA0005", "mcHazeCenterRoiCoords", new[] { "haze" })]
        [JsonConverter(typeof(ConstructPointArrayFromDictionaryConverter))]
        public List<AesthetixPointDto> McHazeCenterRoiCoords { get; set; }

        [JsonProperty("mc_bottom_roi")]
        [DbInfo("PA0006", "mcHazeBottomRoiCoords", new[] { "haze" })]
        [JsonConverter(typeof(ConstructPointArrayFromDictionaryConverter))]
        public List<AesthetixPointDto> McHazeBottomRoiCoords { get; set; }

        /// <summary>
        /// The JSON key "map_plot_data" binds to the texture plot, and the stored name
        /// "texture3DPlotData" is what links it to the texture group.
        /// </summary>
        [JsonProperty("map_plot_data")]
        [DbInfo("Pd3D0001", "texture3DPlotData", new[] { "texture" })]
        public _3DPlotData Texture3DPlotData { get; set; }

        [JsonProperty("gloss_plot_data")]
        [DbInfo("Pd3D0002", "gloss3DPlotData", new[] { "gloss" })]
        public _3DPlotData Gloss3DPlotData { get; set; }

        /// <summary>
        /// NON DATABASE PROPERTIES
        /// </summary>
        #region Non-Database Properties

        [DbInfo("MStr0005", "SourceIdentifier", true, new[] { "generalInfo" })]
        public string SourceId { get; set; } = Guid.NewGuid().ToString().Replace("-", "");

        /// <summary>
        /// SourceId above defaults to a new Guid in its default string form with the four hyphens
        /// removed, giving 32 hex digits. Each instance therefore gets a distinct id unless JSON
        /// supplies a "SourceId" key. DateCreated takes DateTimeOffset.Now.DateTime: local
        /// wall-clock time whose Kind is Unspecified, so the machine's UTC offset is dropped. Both
        /// are overwritten when the JSON carries their C# names as keys.
        /// </summary>
        [DbInfo("DT0001", "dateCreated", new[] { "generalInfo" })]
        public DateTime DateCreated { get; set; } = DateTimeOffset.Now.DateTime;

        /// <summary>
        /// Starts as an empty list, so a result whose JSON has no "errors" key still exposes a list
        /// that can be enumerated or added to.
        /// </summary>
        [JsonProperty("errors")]
        [DbInfo("ErrL0001", "errors", new[] { "generalInfo" })]
        public List<AesthetixErrorDto> ErrorData { get; set; } = new List<AesthetixErrorDto>();

        /// <summary>
        /// Each nested container is created up front, so code can read or fill BloomData, DrillData
        /// and the others without null checks when the JSON omits them. DbContainer gives the
        /// container's storage name, separate from its JSON key.
        /// </summary>
        [DbContainer("bloom")]
        [JsonProperty("bloom")]
        public AesthetixBloomDto BloomData { get; set; } = new AesthetixBloomDto();

        [DbContainer("drill")]
        [JsonProperty("drill")]
        public AesthetixDrillDto DrillData { get; set; } = new AesthetixDrillDto();

        /// <summary>
        /// The container name "micro_peaks" and the JSON key "micro_peak" differ by one letter.
        /// Each must be matched as written.
        /// </summary>
        [DbContainer("micro_peaks")]
        [JsonProperty("micro_peak")]
        public AesthetixMicroPeaksDto MicroPeaksData { get; set; } = new AesthetixMicroPeaksDto();

        [DbContainer("luminance_haze")]
        [JsonProperty("luminance_haze")]
        public AesthetixLuminanceHazeDto LuminanceHazeData { get; set; } = new AesthetixLuminanceHazeDto();

        /// <summary>
        /// ATTACHED DATABASE PROPERTIES
        /// </summary>
        #region Attached Database Properties
        [JsonIgnore]
        [DbInfo("ImgL0001", "ledSparkleImages", new[] { "sparkle" })]
        public List<byte[]> LedSparkleImages { get; set; } = new byte[7][].ToList();
        /// <summary>
        /// These LED lists are built from arrays of null entries: 7 slots for the sparkle images
        /// and overlays, and 6 for the shade images below. Code can therefore assign by index
        /// (list[0] through list[6]) without Add, and index 7 throws ArgumentOutOfRangeException.
        /// Unfilled slots stay null, so readers must expect null entries even though Count is fixed
        /// at 7.
        /// </summary>
        [JsonIgnore]
        [DbInfo("ImgL0002", "ledSparkleOverlays", new[] { "sparkle" })]
        public List<byte[]> LedSparkleOverlays { get; set; } = new byte[7][].ToList();
        /// <summary>
        /// Six slots rather than seven. Assigning this property replaces the whole list, so a
        /// replacement list sets its own count.
        /// </summary>
        [JsonIgnore]
        [DbInfo("ImgL0003", "ledShadeImages", new[] { "texture" })]
        public List<byte[]> LedShadeImages { get; set; } = new byte[6][].ToList();
        #endregion Attached Database Properties

        /// <summary>
        /// METADATA STORAGE PROPERTIES
        /// Stores raw image bytes, image region metadata, light sources and image scale
        /// keyed by image name.
        /// </summary>
        #region Metadata Storage Properties
        [JsonIgnore]
        public Dictionary<string, byte[]> RawImageBytes { get; } = new Dictionary<string, byte[]>();

        /// <summary>
        /// Like RawImageBytes, these dictionaries are get-only. The instance is fixed for the
        /// object's life and can only be filled or cleared, never swapped. Keys use the default
        /// ordinal comparer, so "sampleImage" and "SampleImage" are separate entries.
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, ImageRegionMetadata> ImageCropRegions { get; } = new Dictionary<string, ImageRegionMetadata>();

        [JsonIgnore]
        public Dictionary<string, ImageLightSourceMetadata> ImageLightSources { get; } = new Dictionary<string, ImageLightSourceMetadata>();

        /// <summary>
        /// All four metadata dictionaries are JsonIgnore, so they are empty after deserialization
        /// and have to be populated by code.
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, ImageScaleMetadata> ImageScales { get; } = new Dictionary<string, ImageScaleMetadata>();
        #endregion Metadata Storage Properties

        #endregion Non-Database Properties
    }
}
