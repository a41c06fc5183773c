/*
 * Defines the data shapes exchanged as JSON with the device software, bound through Newtonsoft
 * JsonProperty names. Many result properties also carry DbInfo or DbContainer attributes that pair
 * them with a code and a camelCase name. Result values are nullable, so a metric missing from the
 * JSON stays null rather than becoming zero. AesthetixMetricIdsJson and LiveViewJson are sets of
 * boolean flags under snake_case keys, all starting false.
 */
namespace Jalsavo.Sdk.Devices.Aesthetix.Models;

using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Jalsavo.Sdk.Devices.Business.Attributes;

public class AesthetixPointDto
{
    public double X { get; set; }

    public double Y { get; set; }
}

/// <summary>
/// ErrorMetricId is bound to the JSON key "id". The string members have no initializer, so they
/// stay null when their key is absent.
/// </summary>
public class AesthetixErrorDto
{
    [JsonProperty("id")]
    public string ErrorMetricId { get; set; }

    [JsonProperty("error_code")]
    public int ErrorCode { get; set; }

    [JsonProperty("error_message")]
    public string ErrorMessage { get; set; }
}

/// <summary>
/// The lists are nullable, so a missing key and an empty list can be told apart.
/// </summary>
public class AesthetixDrillDto
{
    [JsonProperty("depth_layers")]
    [DbInfo("DblL0015", "depthLayers")]
    public List<double>? LayerDepths { get; set; }

    [JsonProperty("drill_angle")]
    [DbInfo("Db0042", "drillAngle")]
    public double? DrillAngle { get; set; }

    [JsonProperty("layer_angles")]
    [DbInfo("DblL0016", "layerAngles")]
    public List<double>? LayerAngles { get; set; }

    /// <summary>
    /// Unlike the scalar fields, Circles carries DbContainer with only a name, and its own members
    /// have no DbInfo attributes.
    /// </summary>
    [JsonProperty("circles")]
    [DbContainer("circles")]
    public AesthetixCircleDto Circles { get; set; }
}

/// <summary>
/// Circles are held as three separate lists rather than a list of objects. Nothing here checks that
/// their lengths match.
/// </summary>
public class AesthetixCircleDto
{
    [JsonProperty("xcord")]
    public List<double> CenterX { get; set; }

    [JsonProperty("ycord")]
    public List<double> CenterY { get; set; }

    [JsonProperty("radius")]
    public List<double> Radius { get; set; }
}

/// <summary>
/// Each colour channel has an integer area and a double value, and two ratios follow.
/// </summary>
public class AesthetixBloomDto
{
    [JsonProperty("bloom_r_area")]
    [DbInfo("BInt0001", "bloomAreaR")]
    public int? BloomRArea { get; set; }

    [JsonProperty("bloom_g_area")]
    [DbInfo("BInt0002", "bloomAreaG")]
    public int? BloomGArea { get; set; }

    [JsonProperty("bloom_b_area")]
    [DbInfo("BInt0003", "bloomAreaB")]
    public int? BloomBArea { get; set; }

    [JsonProperty("bloom_r")]
    [DbInfo("BDbl0001", "bloomR")]
    public double? BloomR { get; set; }

    [JsonProperty("bloom_g")]
    [DbInfo("BDbl0002", "bloomG")]
    public double? BloomG { get; set; }

    [JsonProperty("bloom_b")]
    [DbInfo("BDbl0003", "bloomB")]
    public double? BloomB { get; set; }

    [JsonProperty("bloom_rg_ratio")]
    [DbInfo("BDbl0004", "bloomRgRatio")]
    public double? BloomRGRatio { get; set; }

    [JsonProperty("bloom_rb_ratio")]
    [DbInfo("BDbl0005", "bloomRbRatio")]
    public double? BloomRBRatio { get; set; }
}

public class AesthetixMicroPeaksDto
{
    [JsonProperty("pd")]
    [DbInfo("Dbl0042", "microPeakDistance")]
    public double? PeakDistance { get; set; }

    [JsonProperty("ua")]
    [DbInfo("Dbl0043", "averagePeakAmplitude")]
    public double? AveragePeakAmplitude { get; set; }
}

public class AesthetixLuminanceHazeDto
{
    /// <summary>
    /// These DbInfo codes are GUID strings, where the other DTOs use short codes. Both go through
    /// the same attribute.
    /// </summary>
    [JsonProperty("luminance_haze")]
    [DbInfo("ecae0a91-e3f8-4c45-9aaf-43862eb5f62d", "luminanceHazeValue")]
    public double? LuminanceHazeValue { get; set; }

    [JsonProperty("specular_sum")]
    [DbInfo("6c6f16e0-38d1-47d2-b746-f91e57eef665", "luminanceSpecularSum")]
    public double? SpecularSum { get; set; }

    [JsonProperty("luminance_sum")]
    [DbInfo("86d45a43-88a5-4d0a-b03d-c3c4e67a852d", "luminanceSum")]
    public double? LuminanceSum { get; set; }

    [JsonProperty("dark_luminance_sum")]
    [DbInfo("ff58d9e1-2ec8-4723-ba29-0cc34e786832", "luminanceDarkSum")]
    public double? DarkLuminanceSum { get; set; }

    [JsonProperty("gloss")]
    [DbInfo("ce31fa6e-9ae1-4fae-ab99-538cb8d717ac", "luminanceHazeGloss")]
    public double? Gloss { get; set; }
}

/// <summary>
/// These are public fields, not properties, and Json.NET serializes them the same way. A fresh
/// instance serializes with every key set to false.
/// </summary>
public class AesthetixMetricIdsJson
{
    [JsonProperty("bloom")]
    public bool Bloom = false;

    [JsonProperty("cell")]
    public bool Cell = false;

    [JsonProperty("contrast")]
    public bool Contrast = false;

    [JsonProperty("cross_cut")]
    public bool CrossCut = false;

    [JsonProperty("gloss")]
    public bool Gloss = false;

    [JsonProperty("fast_gloss")]
    public bool FastGloss = false;

    [JsonProperty("grit")]
    public bool Grit = false;

    [JsonProperty("haze")]
    public bool Haze = false;

    [JsonProperty("roughness")]
    public bool Roughness = false;

    [JsonProperty("shade_images")]
    public bool ShadeImages = false;

    [JsonProperty("sharpness")]
    public bool Sharpness = false;

    [JsonProperty("sparkle")]
    public bool Sparkle = false;

    [JsonProperty("spot")]
    public bool Spot = false;

    [JsonProperty("surface_image")]
    public bool SurfaceImage = false;

    [JsonProperty("visual_contrast")]
    public bool VisualContrast = false;

    [JsonProperty("visual_gloss")]
    public bool VisualGloss = false;

    [JsonProperty("visual_haze")]
    public bool VisualHaze = false;

    [JsonProperty("waviness")]
    public bool Waviness = false;

    [JsonProperty("pci_waviness")]
    public bool PciWaviness = false;

    [JsonProperty("tension")]
    public bool Tension = false;

    /// <summary>
    /// ScratchLinear maps to the plain key "scratch", while its radial counterpart uses
    /// "scratch_radial".
    /// </summary>
    [JsonProperty("scratch")]
    public bool ScratchLinear = false;

    [JsonProperty("scratch_radial")]
    public bool ScratchRadial = false;

    [JsonProperty("drill")]
    public bool Drill = false;

    [JsonProperty("micro_peaks")]
    public bool MicroPeaks = false;

    [JsonProperty("luminance_haze")]
    public bool LuminanceHaze = false;
}

/// <summary>
/// Each GUID is parsed from its literal once, when the class is first initialized, and is read-only
/// from then on.
/// </summary>
public static class AesthetixModuleIds
{
    public static readonly Guid SurfaceBrilliance = new("81bbcb5a-206f-4d94-ab52-7c2911275860");

    public static readonly Guid EffectFinish = new("ae5dd839-20de-4348-88dc-b7fe7248772c");

    public static readonly Guid Texture = new("37ea67bd-9f2c-460b-bbc7-4fff34886c91");

    public static readonly Guid CrossCutAdhesion = new("ef5cb694-4423-4853-8950-21d0c25cfb33");

    public static readonly Guid LinearScratch = new("c0956c75-139d-4721-9034-a4baacd4f0ad");

    public static readonly Guid PolishingQuality = new("55e7a0e4-26fc-4637-aecb-7e78a0625d55");

    public static readonly Guid BoringThickness = new("e8f7eeeb-7439-4ce7-ac91-171fae1794f2");

    public static readonly Guid VisualDemo = new("21f239b9-3b47-468b-84f4-9f7a6f37d79d");

    public static readonly Guid Aido = new("bd07dffc-89ab-455c-af43-832143eb6dd9");
}

/// <summary>
/// As a readonly record struct it has value equality over its four ints. Negative margins are not
/// rejected here.
/// </summary>
public readonly record struct CropMargins(int Left, int Right, int Top, int Bottom);

/// <summary>
/// Each camera has a running flag and an auto-exposure flag, all starting false.
/// </summary>
public class LiveViewJson
{
    [JsonProperty("spec_camera")]
    public bool IsSpecCameraRunning = false;

    [JsonProperty("aspec_camera")]
    public bool IsAspecCameraRunning = false;

    [JsonProperty("spec_auto")]
    public bool IsSpecAutoExposureEnabled = false;

    [JsonProperty("aspec_auto")]
    public bool IsAspecAutoExposureEnabled = false;
}
