/*
 * Lists share names on a server synchronously.
 */
namespace Zalralix.Services.Open;

public interface INetworkShareProvider
{
    IReadOnlyList<string> Shares(string server);
}
