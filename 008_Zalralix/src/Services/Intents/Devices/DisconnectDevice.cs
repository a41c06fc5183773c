/*
 * Declares the disconnect_device intent, whose one string argument names an already connected
 * device.
 */
using System.ComponentModel;

namespace Zalralix.Services.Intents.Devices;

/// <summary>
/// Like connect_device, it needs write access and leaves no history entry.
/// </summary>
[Intent("disconnect_device", "Disconnect a device", Access = IntentAccess.Write, History = IntentHistory.None)]
[Description("Disconnects a connected device.")]
public sealed record DisconnectDevice(
    [property: Description("Identifier of the connected device.")]
    string DeviceIdentifier) : IIntent;
