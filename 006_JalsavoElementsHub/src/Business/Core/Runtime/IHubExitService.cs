namespace Jalsavo.ElementsHub.Business.Core.Runtime;

/// <summary>
/// Interface of <see cref="HubExitService"/>.
/// </summary>
public interface IHubExitService
{
    bool RequestExit();
}
