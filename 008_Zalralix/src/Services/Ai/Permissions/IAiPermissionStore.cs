/*
 * Keeps the tool names marked always allowed, and offers a Changed event for listeners.
 */
namespace Zalralix.Services.Ai.Permissions;

public interface IAiPermissionStore
{
    Task<IReadOnlyCollection<string>> ListAlwaysAllowed();
    Task<bool> IsAlwaysAllowed(string toolName);
    Task SetAlwaysAllowed(string toolName, bool allowed);
    Task Clear();
    event Action? Changed;
}
