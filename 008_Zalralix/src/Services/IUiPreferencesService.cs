/*
 * Holds the expert-mode flag and zoom factor; each is set asynchronously, with Changed for
 * listeners.
 */
namespace Zalralix.Services;

public interface IUiPreferencesService
{
    bool ExpertMode { get; }
    double Zoom { get; }
    event Action? Changed;
    Task Initialize();
    Task SetExpertMode(bool expertMode);
    Task SetZoom(double zoom);
}
