/*
 * Holds one row of six float metrics; lacking a StructLayout attribute, it marshals with the
 * default sequential layout for structs.
 */
namespace Jalsavo.Sdk.Devices.Tams.Models.Structures
{
    // Six floats, no trailing padding (24 bytes).
    public struct DaimlerStructure
    {
        public float OpticalRa;
        public float OpticalRq;
        public float Waviness;
        public float Quality;
        public float Sa_5;
        public float Sa_10;
    }
}
