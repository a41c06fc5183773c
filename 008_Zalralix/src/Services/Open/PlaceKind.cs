/*
 * Sixteen kinds of place, from user folders and drives to pinned and recent entries.
 */
namespace Zalralix.Services.Open;

public enum PlaceKind
{
    Home,
    Desktop,
    Documents,
    Downloads,
    Pictures,
    Music,
    Videos,
    CommonDocuments,
    Cloud,
    FixedDrive,
    RemovableDrive,
    NetworkDrive,
    OpticalDrive,
    NetworkServer,
    Pinned,
    Recent
}
