using System.Collections.Generic;

namespace Jalsavo.Sdk.Devices.Glossmeters.Business
{
    /// <summary>
    /// Maps a glossmeter reading name (from the device frame) to its unit label.
    /// </summary>
    public static class GlossmeterUnitMap
    {
        /// <summary>Returns the unit for a given value name, or <c>null</c> when unknown.</summary>
        public static string? GetUnit(string valueName) => valueName.ToUpperInvariant() switch
        {
            "GLOSS20" or "GLOSS60" or "GLOSS85" or "RSPEC" => "GU",
            "CHAZE" or "HAZE" or "HAZE C" or "C" => "HU",
            "LOGHAZE" or "LOGHAZE C" => "log(HU)",
            "OPACITY" or "SHADE" or "45/0" or "DOI" or "RIQ" or "HIDINGPOWER" or "CLEANLINESS"
                or "OPACITYWHITE" or "OPACITYBLACK" or "CLEANLINESSREFERENCE" or "CLEANLINESSTAPE" => "%",
            _ => null
        };

        /// <summary>
        /// Reading names that the SDK app must not display.
        /// Keys are compared case-sensitively to match the device frame exactly.
        /// </summary>
        public static IReadOnlySet<string> HiddenValues { get; } = new HashSet<string>(StringComparer.Ordinal)
        {
            "Time",
            "Date",
            "Pass/Fail",
            "Calibrated",
            "Serial No.",
            "Certified",
            "Cdiode",
            "ASTM D4039",
        };

        /// <summary>
        /// Additional keys hidden for Detailometer devices.
        /// </summary>
        public static IReadOnlySet<string> DetailometerHiddenValues { get; } = new HashSet<string>(StringComparer.Ordinal)
        {
            "Haze C",
            "HAZE C",
            "GLOSS60",
            "GLOSS85",
        };
    }
}
