/*
 * Tracks AI windows. Register returns an IDisposable, and Resolve and Describe look windows up by
 * session key.
 */
namespace Zalralix.Services.Ai.Windows;

public interface IAiWindowRegistry
{
    IReadOnlyList<AiWindow> Windows { get; }
    IDisposable Register(AiWindow window);
    AiWindow Resolve(Type windowType, string windowId, string sessionKey);
    string Describe(string sessionKey);
}
