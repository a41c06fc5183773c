/*
 * Value types that a device operation parameter can declare. Each name has its own explicit number
 * from 0 to 14, so names that read alike, such as Number (8) and NUMBER (12), are still different
 * values.
 */
namespace Jalsavo.Sdk.Devices.Business.Entities
{
    public enum DeviceOperationParameterTypes
    {
        String = 0,
        Integer = 1,
        Boolean = 2,
        Double = 3,
        DoubleArray = 4,
        EnumArray = 5,
        Text = 6,
        WholeNumber = 7,
        Number = 8,
        DoubleList = 9,
        StringOption = 10,
        Default = 11,
        NUMBER = 12,
        Bool = 13,
        Int = 14
    }
}
