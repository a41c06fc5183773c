/*
 * Five update stages; Idle is the zero default.
 */
namespace Zalralix.Services;

public enum UpdateStage
{
    Idle,
    UpdateAvailable,
    Downloading,
    Applying,
    Installing
}
