/*
 * One fixed 64-byte string; ProjectSettings holds two arrays of fifteen.
 */
using System.Runtime.InteropServices;

namespace Jalsavo.Sdk.Devices.Tams.Models.Structures
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Item
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string value;
    }
}
