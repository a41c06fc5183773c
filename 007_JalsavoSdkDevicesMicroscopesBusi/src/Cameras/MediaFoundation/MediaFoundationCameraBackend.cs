/*
 * Finds video capture devices through Windows device enumeration and turns each one into a
 * CameraIdentity that also carries its Plug and Play parent instance id when that can be read.
 * EnumerateCameras returns a one-off list. StartWatching and StopWatching run a DeviceWatcher that
 * raises CameraArrived and CameraRemoved as devices come and go. Both paths request the device
 * instance id property and share BuildIdentity, which looks up the parent device and falls back to
 * a null parent on failure. Opening a camera is handed to MediaFoundationCameraSession.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Devices.Microscopes.Business.Discovery;
using Windows.Devices.Enumeration;

namespace Jalsavo.Sdk.Devices.Microscopes.Business.Cameras.MediaFoundation
{
  public sealed class MediaFoundationCameraBackend : ICameraBackend
  {
    private const string DeviceInstanceIdProperty = "System.Devices.DeviceInstanceId";
    private const string ParentProperty = "System.Devices.Parent";

    /// <summary>
    /// Null while not watching; StopWatching swaps it to null atomically, so only one caller stops
    /// and unhooks a given watcher.
    /// </summary>
    private DeviceWatcher _watcher;

    public event EventHandler<CameraIdentity> CameraArrived;

    public event EventHandler<string> CameraRemoved;
    
    public async Task<IReadOnlyList<CameraIdentity>> EnumerateCameras()
    {
      var devices = await DeviceInformation.FindAllAsync(
        Windows.Media.Devices.MediaDevice.GetVideoCaptureSelector(),
        new[] { DeviceInstanceIdProperty });

      var identities = new List<CameraIdentity>();
      foreach (var device in devices)
      {
        identities.Add(await BuildIdentity(device));
      }
      return identities;
    }

    public async Task<ICameraSession> OpenCamera(CameraIdentity identity, CameraSessionOptions options)
    {
      return await MediaFoundationCameraSession.Open(identity, options);
    }

    public void StartWatching()
    {
      // A repeated call while a watcher exists does nothing, so handlers are not attached twice.
      if (_watcher != null)
      {
        return;
      }

      var watcher = DeviceInformation.CreateWatcher(
        Windows.Media.Devices.MediaDevice.GetVideoCaptureSelector(),
        new[] { DeviceInstanceIdProperty },
        DeviceInformationKind.DeviceInterface);

      watcher.Added += OnDeviceAdded;
      watcher.Removed += OnDeviceRemoved;
      // Handlers are attached before Start, so events raised as soon as the watcher starts reach
      // them.
      _watcher = watcher;
      watcher.Start();
      RLog.Info("Camera PnP watcher started.");
    }
    
    
    public void StopWatching()
    {
      var watcher = Interlocked.Exchange(ref _watcher, null);
      if (watcher == null)
      {
        return;
      }

      // Handlers are detached before Stop, so later events from this watcher no longer reach the
      // backend's events.
      watcher.Added -= OnDeviceAdded;
      watcher.Removed -= OnDeviceRemoved;
      
      try
      {
        watcher.Stop();
      }
      catch (Exception ex)
      {
        RLog.Warning(ex, "Stopping the camera PnP watcher failed.");
      }
    }

    private void OnDeviceAdded(DeviceWatcher sender, DeviceInformation device)
    {
      // Building the identity is asynchronous, so it runs off the watcher callback; CameraArrived
      // may fire on a thread-pool thread, not necessarily in arrival order, and exceptions are
      // logged instead of left unobserved.
      _ = Task.Run(async () =>
      {
        try
        {
          var identity = await BuildIdentity(device);
          CameraArrived?.Invoke(this, identity);
        }
        catch (Exception ex)
        {
          RLog.Warning(ex, "Handling an arriving camera failed.");
        }
      });
    }
    
    private void OnDeviceRemoved(DeviceWatcher sender, DeviceInformationUpdate update)
    {
      // Only the id is passed; it is the same device.Id value that BuildIdentity hands to
      // CameraIdentity.Create.
      CameraRemoved?.Invoke(this, update.Id);
    }
    
    private static async Task<CameraIdentity> BuildIdentity(DeviceInformation device)
    {
      var parentInstanceId = await TryResolveParentInstanceId(device);
      return CameraIdentity.Create(device.Id, device.Name, parentInstanceId);
    }
    
    private static async Task<string> TryResolveParentInstanceId(DeviceInformation device)
    {
      try
      {
        // A missing, non-string or blank instance id gives a null parent without any lookup.
        if (!device.Properties.TryGetValue(DeviceInstanceIdProperty, out var idValue) || idValue is not string deviceInstanceId || string.IsNullOrWhiteSpace(deviceInstanceId))
        {
          return null;
        }

        var pnpObject = await Windows.Devices.Enumeration.Pnp.PnpObject.CreateFromIdAsync(
          Windows.Devices.Enumeration.Pnp.PnpObjectType.Device,
          deviceInstanceId,
          new[] { ParentProperty });

        // The parent is null if the device object lacks the property or its value is not a string.
        return pnpObject.Properties.TryGetValue(ParentProperty, out var value) ? value as string : null;
      }
      catch (Exception ex)
      {
        RLog.Warning(ex, "Could not resolve the USB parent of camera {Name}.", device.Name);
        return null;
      }
    }
  }
}
