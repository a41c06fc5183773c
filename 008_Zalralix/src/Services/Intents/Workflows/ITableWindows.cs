/*
 * Finds, opens or reaches table windows by bundle identifier. Reach also takes the measurement to
 * select and returns the TableWindow, while Open returns a NavigationSurface.
 */
using Zalralix.Services.Intents.Navigation;

namespace Zalralix.Services.Intents.Workflows;

public interface ITableWindows
{
    NavigationSurface Find(string bundleId);
    Task<NavigationSurface> Open(string bundleId, string title, CancellationToken cancellationToken);
    Task<TableWindow> Reach(string bundleId, string title, string selectMeasurementId, CancellationToken cancellationToken);
}
