/*
 * Describes one band by cutoffs and filter type, with flags choosing roughness values; defaults
 * enable only Sa and use "bpf".
 */
namespace Jalsavo.SolneLia.Business.Tams.Models
{
    public class BandStructure
    {
        public string Name { get; set; } = string.Empty;
        public double LowCutoff { get; set; }
        public double HighCutoff { get; set; }
        public string FilterType { get; set; } = "bpf";
        public bool Sa { get; set; } = true;
        public bool RaX { get; set; }
        public bool RaY { get; set; }
        public bool RSM { get; set; }
    }
}
