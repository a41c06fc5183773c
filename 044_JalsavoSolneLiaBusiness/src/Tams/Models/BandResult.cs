/*
 * Holds one band's roughness values; RaX, RaY and Rsm may be null.
 */
namespace Jalsavo.SolneLia.Business.Tams.Models
{
    public class BandResult
    {
        public double Sa { get; set; }

        public double? RaX { get; set; }

        public double? RaY { get; set; }

        public double? Rsm { get; set; }
    }
}
