/*
 * Maps a 1968-byte block: 32- and 16-byte strings, then fifteen 64-byte Item titles and fifteen
 * Item values; ConvertResult maps entry i to FieldTitle and FieldItem i+1.
 */
using System.Runtime.InteropServices;

namespace Jalsavo.Sdk.Devices.Tams.Models.Structures
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ProjectSettings
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string my_car_serial_number;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string ucid;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)]
        public Item[] my_car_field_title;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)]
        public Item[] my_car_field_item;
    }
}
