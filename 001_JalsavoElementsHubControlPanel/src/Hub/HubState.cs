namespace Jalsavo.ElementsHub.ControlPanel.Hub;

/// <summary>
/// Values number from zero, so default(HubState) is Stopped.
/// </summary>
public enum HubState { Stopped, Starting, Running, Stopping, Error }
