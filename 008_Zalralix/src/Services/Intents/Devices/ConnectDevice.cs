/*
 * Declares the connect_device intent, whose one string argument names the device to connect.
 */
using System.ComponentModel;

namespace Zalralix.Services.Intents.Devices;

[Intent("connect_device", "Connect a device", Access = IntentAccess.Write, History = IntentHistory.None)]
[Description("Connects a device found by scan_for_devices and starts receiving its measurements.")]
public sealed record ConnectDevice(
    [property: Description("Device identifier, from scan_for_devices.")]
    string DeviceIdentifier) : IIntent;
