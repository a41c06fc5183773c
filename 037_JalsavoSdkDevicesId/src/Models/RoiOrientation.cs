/*
 * Four region layouts: horizontal or vertical, each naming its anchor side.
 */
namespace Jalsavo.Sdk.Devices.Id.Models
{
    public enum RoiOrientation
    {
        HorizontalLeftAnchor,
        HorizontalRightAnchor,
        VerticalRightTopAnchor,
        VerticalLeftBottomAnchor
    }
}
