using System.Runtime.InteropServices;

namespace Jalsavo.Sdk.Devices.Tams.Models.Structures
{
    // All floats and contiguous, so the marshalled size equals the payload (28 bytes).
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ECoatWavescanStructure
    {
        /// <summary>
        /// Field order must match the wire; appending or reordering shifts every following value.
        /// </summary>
        public float Sa_A;
        public float Sa_B;
        public float Sa_C;
        public float Sa_D;
        public float Sa_E;
        public float Sa_LW;
        public float Sa_SW;
    }
}
