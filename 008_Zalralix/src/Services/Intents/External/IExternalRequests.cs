/*
 * Handles a read-only list of argument strings asynchronously.
 */
namespace Zalralix.Services.Intents.External;

public interface IExternalRequests
{
    Task Handle(IReadOnlyList<string> arguments);
}
