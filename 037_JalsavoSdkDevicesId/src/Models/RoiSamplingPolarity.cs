/*
 * Direction of intensity change a region samples: black-to-white or white-to-black.
 */
namespace Jalsavo.Sdk.Devices.Id.Models
{
    public enum RoiSamplingPolarity
    {
        BlackToWhite,
        WhiteToBlack
    }
}
