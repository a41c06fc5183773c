/*
 * Coordinates signing in and entering the application. Callers can await either point, with
 * cancellation, and use the other methods to change user, sign out or rerun setup.
 */
namespace Zalralix.Services;

public interface ISessionCoordinator
{
    bool IsAvailable { get; }
    Task WaitUntilSignedIn(CancellationToken cancellationToken = default);
    Task WaitUntilApplicationOpen(CancellationToken cancellationToken = default);
    Task EnterApplication(string? bundleId = null, string? bundleName = null);
    Task ContinueToApplication();
    Task SwitchUser();
    Task SignOut();
    Task RunSetupAgain();
}
