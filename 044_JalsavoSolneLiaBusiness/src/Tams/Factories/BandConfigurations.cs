/*
 * Builds preset lists of BandStructure objects. Each object names a frequency band, gives its two
 * cutoffs and a filter type string, and sets four flags that choose which roughness values to
 * compute. Every method is expression-bodied around `new`, so each call returns freshly built
 * objects, and a caller can change them without affecting later calls. The fixed presets differ in
 * which bands they hold and which flags they set. ORoughBands and CustomBand take their cutoffs
 * and filter type from their parameters instead.
 */
using Jalsavo.SolneLia.Business.Tams.Models;
using System.Collections.Generic;

namespace Jalsavo.SolneLia.Business.Tams.Factories
{
    public static class BandConfigurations
    {
        /// <summary>
        /// Full available band set.
        /// </summary>
        public static List<BandStructure> AvailableBands() => new List<BandStructure>
        {
            new BandStructure { Name = "Band 1",           LowCutoff = 0,    HighCutoff = 0,    FilterType = "bpf", Sa = false, RaX = false, RaY = false, RSM = false },
            new BandStructure { Name = "Band 2",           LowCutoff = 0,    HighCutoff = 0,    FilterType = "bpf", Sa = false, RaX = false, RaY = false, RSM = false },
            new BandStructure { Name = "Band [0-0.8]",     LowCutoff = 0,    HighCutoff = 0.8,  FilterType = "lpf", Sa = false, RaX = false, RaY = false, RSM = false },
            new BandStructure { Name = "Band [1-5]",       LowCutoff = 1,    HighCutoff = 5,    FilterType = "bpf", Sa = false, RaX = false, RaY = false, RSM = false },
            new BandStructure { Name = "Band [1-10]",      LowCutoff = 1,    HighCutoff = 10,   FilterType = "bpf", Sa = false, RaX = false, RaY = false, RSM = false },
            new BandStructure { Name = "Band A",  LowCutoff = 0.1,  HighCutoff = 0.3,  FilterType = "bpf", Sa = false, RaX = false, RaY = false, RSM = false },
            new BandStructure { Name = "Band B",       LowCutoff = 0.3,  HighCutoff = 1,    FilterType = "bpf", Sa = false, RaX = false, RaY = false, RSM = false },
            new BandStructure { Name = "Band C",  LowCutoff = 1,    HighCutoff = 3,    FilterType = "bpf", Sa = false, RaX = false, RaY = false, RSM = false },
            new BandStructure { Name = "Band D",       LowCutoff = 3,    HighCutoff = 10,   FilterType = "bpf", Sa = false, RaX = false, RaY = false, RSM = false },
            new BandStructure { Name = "Band E",      LowCutoff = 10,   HighCutoff = 30,   FilterType = "bpf", Sa = false, RaX = false, RaY = false, RSM = false },
            new BandStructure { Name = "Band Longwave",    LowCutoff = 1.2,  HighCutoff = 12,   FilterType = "bpf", Sa = false, RaX = false, RaY = false, RSM = false },
            new BandStructure { Name = "Band Shortwave",   LowCutoff = 0.3,  HighCutoff = 1.2,  FilterType = "bpf", Sa = false, RaX = false, RaY = false, RSM = false }
        };

        /// <summary>
        /// Seven bands with only Sa enabled. Their names and cutoffs match the last seven entries
        /// of AvailableBands, where every flag is false instead.
        /// </summary>
        public static List<BandStructure> WavescanBands() => new List<BandStructure>
        {
            new BandStructure { Name = "Band A",              LowCutoff = 0.1,  HighCutoff = 0.3,  FilterType = "bpf", Sa = true, RaX = false, RaY = false, RSM = false },
            new BandStructure { Name = "Band B",              LowCutoff = 0.3,  HighCutoff = 1,    FilterType = "bpf", Sa = true, RaX = false, RaY = false, RSM = false },
            new BandStructure { Name = "Band C", LowCutoff = 1,    HighCutoff = 3,    FilterType = "bpf", Sa = true, RaX = false, RaY = false, RSM = false },
            new BandStructure { Name = "Band D",              LowCutoff = 3,    HighCutoff = 10,   FilterType = "bpf", Sa = true, RaX = false, RaY = false, RSM = false },
            new BandStructure { Name = "Band E",             LowCutoff = 10,   HighCutoff = 30,   FilterType = "bpf", Sa = true, RaX = false, RaY = false, RSM = false },
            new BandStructure { Name = "Band Longwave",           LowCutoff = 1.2,  HighCutoff = 12,   FilterType = "bpf", Sa = true, RaX = false, RaY = false, RSM = false },
            new BandStructure { Name = "Band Shortwave",          LowCutoff = 0.3,  HighCutoff = 1.2,  FilterType = "bpf", Sa = true, RaX = false, RaY = false, RSM = false }
        };

        /// <summary>
        /// Six bands with all four flags set. Appearance and Peel share the 0.15 low cutoff and
        /// differ only in their high cutoff.
        /// </summary>
        public static List<BandStructure> GMBands() => new List<BandStructure>
        {
            new BandStructure { Name = "Appearance", LowCutoff = 0.15, HighCutoff = 2,    FilterType = "bpf", Sa = true, RaX = true, RaY = true, RSM = true },
            new BandStructure { Name = "Peel",       LowCutoff = 0.15, HighCutoff = 15,   FilterType = "bpf", Sa = true, RaX = true, RaY = true, RSM = true },
            new BandStructure { Name = "BandB",      LowCutoff = 0.3,  HighCutoff = 1,    FilterType = "bpf", Sa = true, RaX = true, RaY = true, RSM = true },
            new BandStructure { Name = "BandC",      LowCutoff = 1,    HighCutoff = 3,    FilterType = "bpf", Sa = true, RaX = true, RaY = true, RSM = true },
            new BandStructure { Name = "BandLW",     LowCutoff = 1.2,  HighCutoff = 12,   FilterType = "bpf", Sa = true, RaX = true, RaY = true, RSM = true },
            new BandStructure { Name = "BandSW",     LowCutoff = 0.1,  HighCutoff = 1.2,  FilterType = "bpf", Sa = true, RaX = true, RaY = true, RSM = true }
        };

        /// <summary>
        /// Two bands with only Sa set. The first is the "lpf" type with LowCutoff 0 and HighCutoff
        /// 0.8, and the second is a 1 to 5 band-pass.
        /// </summary>
        public static List<BandStructure> VWBands() => new List<BandStructure>
        {
            new BandStructure { Name = "Wa0p8",   LowCutoff = 0, HighCutoff = 0.8, FilterType = "lpf", Sa = true, RaX = false, RaY = false, RSM = false },
            new BandStructure { Name = "Wsa1to5", LowCutoff = 1, HighCutoff = 5,   FilterType = "bpf", Sa = true, RaX = false, RaY = false, RSM = false }
        };

        /// <summary>
        /// Both bands take their filter string and cutoffs from the caller, with fixed names
        /// "Band1" and "Band2" and every flag on. The strings are not checked here; Filtering acts
        /// only on "hpf", "lpf" and "bpf".
        /// </summary>
        public static List<BandStructure> ORoughBands(string band1Filter, double band1Low, double band1High, string band2Filter, double band2Low, double band2High) => new List<BandStructure>
        {
            new BandStructure { Name = "Band1", LowCutoff = band1Low,  HighCutoff = band1High, FilterType = band1Filter, Sa = true, RaX = true, RaY = true, RSM = true },
            new BandStructure { Name = "Band2", LowCutoff = band2Low,  HighCutoff = band2High, FilterType = band2Filter, Sa = true, RaX = true, RaY = true, RSM = true }
        };
        /// <summary>
        /// Every flag defaults to true here. A BandStructure built directly has only Sa true by
        /// default, so the two ways of creating a band differ unless the caller passes the flags.
        /// </summary>
        public static BandStructure CustomBand(string name, double low, double high, string filter, bool sa = true, bool rax = true, bool ray = true, bool rsm = true) => new BandStructure
        {
            Name = name,
            LowCutoff = low,
            HighCutoff = high,
            FilterType = filter,
            Sa = sa,
            RaX = rax,
            RaY = ray,
            RSM = rsm
        };
    }
}
