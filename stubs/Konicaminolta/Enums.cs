// Stand-in for the Konica Minolta CM-MISDK instrument library: the enums the spectrophotometer driver uses.
namespace Konicaminolta;

public enum ColorSpace
{
    XYZ,
    LAB,
    LCh,
    Yxy,
    HunterLab,
    WA,
    CIEXYZ = XYZ,
    CIELAB = LAB,
    CIELCh = LCh,
    LCH = LCh,
    XxYy = Yxy,
    TRISTIMULUS = Yxy
}

public enum Illuminant
{
    Undefined,
    StandardIlluminantA,
    StandardIlluminantC,
    StandardIlluminantSeriesD50,
    StandardIlluminantSeriesD65,
    Id50,
    Id65,
    StandardIlluminantSeriesF2,
    StandardIlluminantSeriesF6,
    StandardIlluminantSeriesF7,
    StandardIlluminantSeriesF8,
    StandardIlluminantSeriesF10,
    StandardIlluminantSeriesF11,
    StandardIlluminantSeriesF12
}

public enum Observer
{
    Deg2,
    Deg10
}

public enum MeasDataType
{
    Reflectance,
    Transmittance,
    SpecularGloss_Value
}

public enum MeasCondMode
{
    ColorAndGlossMeas,
    ColorOnlyMeas,
    GlossOnlyMeas
}

public enum CalStatus
{
    NotExecuted,
    NormalExecution,
    Alertable
}

public enum MeasStatus
{
    Measuring,
    Completion
}

public enum IsThereData
{
    NoData,
    Data
}

public enum OnOff
{
    Off,
    On
}
