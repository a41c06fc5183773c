namespace Jalsavo.ElementsHub.ControlPanel.Hub;

/// <summary>
/// Values number from zero, so default(HubState) is Stopped. NotStarted is a hub this panel did
/// not start and that is gone (or none found yet): the panel keeps looking for one.
/// </summary>
public enum HubState { Stopped, Starting, Running, Stopping, Error, NotStarted }
