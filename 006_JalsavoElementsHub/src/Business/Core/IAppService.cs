namespace Jalsavo.ElementsHub.Business.Core;

/// <summary>
/// Interface of <see cref="AppService"/>.
/// </summary>
public interface IAppService
{
    string AppProductName { get; }

    void Initialize();

    Task Shutdown();

    void RegisterDeviceClasses();
}
