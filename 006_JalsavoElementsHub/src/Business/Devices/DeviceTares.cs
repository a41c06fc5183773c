using AutomaticInterface;
using Microsoft.Extensions.Configuration;
using Jalsavo.ElementsHub.Business.Core;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Devices.Business.Entities;

namespace Jalsavo.ElementsHub.Business.Devices;

/// <summary>
/// <see cref="IDeviceTares"/> of the hub: the tares written to a file per device and
/// restored when the device is connected again.
/// </summary>
[GenerateAutomaticInterface]
public sealed class DeviceTares : IDeviceTares
{
    /// <summary>
    /// Configuration key of the folder the tares are placed in. Without it, it is
    /// the <c>Tares</c> folder below the <c>Devices</c> folder of the local data
    /// folder.
    /// </summary>
    public const string FolderSetting = "Devices:TaresFolder";

    private readonly object _lock = new();
    private readonly string _folder;

    public DeviceTares(IConfiguration configuration)
    {
        var configured = configuration[FolderSetting];
        _folder = configured is { Length: > 0 }
            ? configured
            : Path.Combine(AppService.LocalAppData, "Devices", "Tares");

        // Tares written under an earlier class id are brought onto the current one.
        DeviceClassAliases.CarryOverFiles(_folder);
    }

    /// <inheritdoc />
    public async Task ApplyStored(Device device)
    {
        var path = PathOf(device);
        if (File.Exists(path))
        {
            try
            {
                // The file text is handed to the device as is; what it contains is the device's
                // own tare format.
                await device.RestoreTare(await File.ReadAllTextAsync(path));

                RLog.Info("Stored tare restored for {DeviceClass} {Serial}.", device.DeviceClass, device.SerialNumber);
            }
            catch (Exception exception)
            {
                RLog.Warning(
                    "The stored tare of {DeviceClass} {Serial} ({File}) could not be restored, it is discarded: {Message}",
                    device.DeviceClass, device.SerialNumber, path, exception.Message);

                // A tare that cannot be restored is deleted so it is not retried on every
                // connection.
                Delete(path);
            }
        }

        // Subscribed whether or not a tare was restored, so later changes are kept; calling this
        // twice for one device subscribes twice.
        device.TareChanged += OnTareChanged;
    }

    private void OnTareChanged(object? sender, EventArgs e)
    {
        if (sender is not Device device)
            return;

        try
        {
            // Failures are logged here because an exception escaping an event handler would reach
            // the device raising it.
            Keep(device);
        }
        catch (Exception exception)
        {
            RLog.Warning("The tare of {DeviceClass} {Serial} could not be kept: {Message}",
                device.DeviceClass, device.SerialNumber, exception.Message);
        }
    }

    /// <inheritdoc />
    public void Keep(Device device)
    {
        var tare = device.GetTare();
        var path = PathOf(device);

        lock (_lock)
        {
            // A null tare means none is set, so the kept file is removed and nothing is restored
            // next time.
            if (tare is null)
            {
                Delete(path);
            }
            else
            {
                Directory.CreateDirectory(_folder);

                // Written beside the file and moved over it, so a reader never sees
                // half a file.
                var temporary = path + ".tmp";
                File.WriteAllText(temporary, tare);

                // An empty file is never moved over the kept tare.
                if (new FileInfo(temporary).Length == 0)
                    throw new IOException($"The tare could not be written to {temporary}.");

                // The move is skipped when writing failed or left an empty file, so the previous
                // tare survives.
                File.Move(temporary, path, overwrite: true);
            }
        }
    }

    /// <summary>
    /// Class and serial are cleaned separately; distinct names that differ only in invalid
    /// characters share one file.
    /// </summary>
    private string PathOf(Device device) =>
        Path.Combine(_folder, FileNameOf(device.DeviceClass) + "_" + FileNameOf(device.SerialNumber) + ".json");

    /// <summary>
    /// The name with every character that is not allowed in a file name replaced by <c>_</c>.
    /// </summary>
    private static string FileNameOf(string name) =>
        string.Concat(name.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character));

    private static void Delete(string path)
    {
        if (File.Exists(path))
            File.Delete(path);
    }
}
