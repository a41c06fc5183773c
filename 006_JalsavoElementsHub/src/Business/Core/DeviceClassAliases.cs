using Jalsavo.SeltaVex.Logger;

namespace Jalsavo.ElementsHub.Business.Core;

/// <summary>
/// Keeps device-class identifiers that were retired from the SDK working: a persisted choice, an old
/// setting file or a plugin naming the retired identifier resolves to the device class that replaced it.
/// </summary>
public static class DeviceClassAliases
{
    /// <summary>
    /// Alias to canonical device class, matched case-insensitively.
    /// <para>
    /// - "id-mini": a usb3 compact model of the inline "id-inline" family (Jalsavo ID Mini), retired
    /// from the SDK under its specific name and now instantiated as its canonical family class.
    /// </para>
    /// </summary>
    private static readonly Dictionary<string, string> Current =
        new(StringComparer.OrdinalIgnoreCase) { ["id-mini"] = "id-core" };

    /// <summary>
    /// Returns the class callers should use for the given (possibly retired) identifier.
    /// </summary>
    public static string Resolve(string deviceClass)
    {
        // An unknown name, including a current canonical one, is returned unchanged, so Resolve
        // can be applied to any class name.
        return Current.TryGetValue(deviceClass, out var canonicalClass) ? canonicalClass : deviceClass;
    }

    /// <summary>
    /// All retired identifiers and the classes that replaced them, as known to the running hub.
    /// </summary>
    public static IReadOnlyDictionary<string, string> All => Current;

    /// <summary>
    /// Moves the settings files written under a retired class name onto the current one: the hub records
    /// connection, image and tare settings per device class, and the x_ naming of a retired class is left
    /// in the same folder for as long as it exists. A current-named file of the same device id already in
    /// the folder is kept as it is, because it can only have been produced by the hub itself.
    /// </summary>
    public static void CarryOverFiles(string folder)
    {
        // A missing folder means no files to carry over, so the method returns without creating
        // the folder.
        if (!Directory.Exists(folder))
        {
            return;
        }

        // Each alias is handled on its own; a folder may hold files of several retired names.
        foreach (var (retiredClass, canonicalClass) in Current)
        {
            // The suffix keeps the underscore, so "id-mini_7.json" yields "_7.json" and becomes
            // "id-core_7.json". The pattern match ignores case, but the slice only keeps the part
            // after the retired name's length.
            var deviceIds = Directory.EnumerateFiles(folder, $"{retiredClass}_*.json")
                .Select(path => Path.GetFileName(path)[retiredClass.Length..]);

            foreach (var deviceId in deviceIds)
            {
                // Rebuilt from the alias key rather than the enumerated path, so the retired
                // name's stored casing is used.
                var retiredFile = Path.Combine(folder, $"{retiredClass}{deviceId}");
                var canonicalFile = Path.Combine(folder, $"{canonicalClass}{deviceId}");

                try
                {
                    // An existing canonical file wins and the retired file is left in place; it is
                    // considered again on every later call.
                    if (File.Exists(canonicalFile))
                    {
                        RLog.Warning("{File} is kept under its earlier class name: {Target} already exists.",
                            retiredFile, canonicalFile);
                        // Moves on to the next device id, so one kept file does not stop the
                        // others from being carried over.
                        continue;
                    }

                    // File.Move without overwrite throws IOException if the target appears between
                    // the check and the move; the catch below handles that.
                    File.Move(retiredFile, canonicalFile);
                    RLog.Info("{File} renamed to {Target} ({Earlier} is now {Current}).",
                        retiredFile, canonicalFile, retiredClass, canonicalClass);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // Only IO and access errors are caught, so one locked file is logged and the
                    // remaining files are still processed.
                    RLog.Warning("{File} could not be renamed to {Target}: {Message}",
                        retiredFile, canonicalFile, exception.Message);
                }
            }
        }
    }
}
