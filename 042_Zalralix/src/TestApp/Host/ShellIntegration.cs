/*
 * Writes and removes per-user registry entries under HKCU Software\Classes: a URI scheme, a
 * ProgID, an Applications entry and per-extension associations pointing at that ProgID. Register
 * takes the set of extensions to associate, loaded from the settings store unless a set is passed
 * in. It visits every supported extension to associate or dissociate it, rebuilds the
 * SupportedTypes list, then notifies the shell. Unregister deletes the scheme, ProgID and
 * Applications keys only when their open command names this executable, then dissociates every
 * extension. All commands and icons point at the current process path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Zalralix.NativeCore.Services;

namespace TestApp.Host;

/// <summary>File association and URI registration for Windows (Velopack install hooks).</summary>
public static class ShellIntegration
{
    public const string RegisterArgument = "--register-shell-integration";
    public const string UnregisterArgument = "--unregister-shell-integration";

    private const string ProgId = "Jalsavo.Zalralix.Measurement";
    private const string Classes = @"Software\Classes";
    private const string UriScheme = "zalralix";
    /// <summary>
    /// Event and flag values passed to SHChangeNotify so the shell reloads its association data
    /// after the registry changes.
    /// </summary>
    private const int ShcneAssocChanged = 0x08000000;
    private const int ShcnfIdList = 0;

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, int flags, nint item1, nint item2);

    /// <summary>
    /// Extensions flagged as defaults when the association settings list each supported extension.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultExtensions = [".raa", ".rae"];

    /// <summary>File structure a measurement file extension comes from, for the association settings.</summary>
    private static readonly Dictionary<string, string> Formats = new(StringComparer.OrdinalIgnoreCase)
    {
        [".raa"] = "Appearance Elements archive",
        [".rae"] = "Appearance Elements export",
        [".csv"] = "Plain table (CSV)",
        [".cxf"] = "CxF colour data",
        [".qtx"] = "QTX colour data",
        [".cgats"] = "CGATS colour data",
        [".ti3"] = "CGATS colour data",
        [".it8"] = "CGATS colour data",
        [".res"] = "RES topography",
        [".qrj"] = "Quick Report job",
        [".x3p"] = "X3P topography",
        [".hdr"] = "ENVI hyperspectral image",
        [".aix"] = "AIX multispectral image",
    };

    /// <summary>Supported extensions, in display order.</summary>
    public static IReadOnlyList<string> Extensions => MeasurementService.SupportedImportExtensions;

    /// <summary>Display name of an extension's file structure, or the extension itself without a known one.</summary>
    public static string FormatOf(string extension) =>
        Formats.GetValueOrDefault(extension, extension.TrimStart('.').ToUpperInvariant());

    /// <summary>Path of the running executable.</summary>
    private static string Executable => Environment.ProcessPath
        ?? throw new InvalidOperationException("The Zalralix executable path is unknown.");

    /// <summary>
    /// The shell replaces %1 with the opened file path or URI; both parts are quoted so paths with
    /// spaces stay single arguments.
    /// </summary>
    private static string OpenCommand => $"\"{Executable}\" \"%1\"";

    /// <summary>Our entry under Applications.</summary>
    private static string ApplicationKey => $@"{Classes}\Applications\{Path.GetFileName(Executable)}";

    /// <summary>Registers the URI protocol and the file associations allowed in the settings.</summary>
    public static void Register()
    {
        Register(FileAssociationSettingsStore.Load());
    }

    /// <summary>Registers the URI protocol, with a file association for each allowed extension.</summary>
    public static void Register(IReadOnlySet<string> associated)
    {
        using (var protocol = Registry.CurrentUser.CreateSubKey($@"{Classes}\{UriScheme}"))
        {
            protocol.SetValue("", "URL:Jalsavo Zalralix");
            // An empty URL Protocol value is what marks the key as a URI scheme whose links the
            // shell hands to the open command.
            protocol.SetValue("URL Protocol", "");
            SetIconAndCommand(protocol);
        }

        using (var progId = Registry.CurrentUser.CreateSubKey($@"{Classes}\{ProgId}"))
        {
            progId.SetValue("", "Jalsavo measurement");
            progId.SetValue("FriendlyTypeName", "Jalsavo measurement");
            SetIconAndCommand(progId);
        }

        // Every supported extension is visited, not just the allowed ones, so an extension dropped
        // from the set loses an association written by an earlier call.
        foreach (var extension in Extensions)
        {
            if (associated.Contains(extension))
            {
                Associate(extension);
            }
            else
            {
                Dissociate(extension);
            }
        }

        // Listed in Settings › Default apps.
        using (var application = Registry.CurrentUser.CreateSubKey(ApplicationKey))
        {
            application.SetValue("FriendlyAppName", "Jalsavo Zalralix");
            SetIconAndCommand(application);
            // The list is deleted and rebuilt so extensions no longer allowed vanish from it
            // instead of lingering from a previous run.
            application.DeleteSubKeyTree("SupportedTypes", throwOnMissingSubKey: false);
            using var supportedTypes = application.CreateSubKey("SupportedTypes");
            foreach (var extension in Extensions.Where(associated.Contains))
            {
                supportedTypes.SetValue(extension, "");
            }
        }

        NotifyShell();
    }

    /// <summary>Removes the URI protocol and every file association together with its registry keys.</summary>
    public static void Unregister()
    {
        // Each key is removed only when its open command contains this executable's path, leaving
        // entries of another installation in place.
        DeleteIfOurs($@"{Classes}\{UriScheme}");
        DeleteIfOurs($@"{Classes}\{ProgId}");
        DeleteIfOurs(ApplicationKey);

        foreach (var extension in Extensions)
        {
            Dissociate(extension);
        }

        NotifyShell();
    }

    private static void Associate(string extension)
    {
        using var key = Registry.CurrentUser.CreateSubKey($@"{Classes}\{extension}");
        key.SetValue("", ProgId);
        using var openWith = key.CreateSubKey("OpenWithProgids");
        // OpenWithProgids lists the ProgID as a value name with empty data of kind None; the value
        // itself carries nothing.
        openWith.SetValue(ProgId, Array.Empty<byte>(), RegistryValueKind.None);
    }

    private static void Dissociate(string extension)
    {
        using var key = Registry.CurrentUser.OpenSubKey($@"{Classes}\{extension}", writable: true);

        if (key is null)
        {
            return;
        }

        // The default value is cleared only when it still names our ProgID, so a default set by
        // another program survives.
        if (Equals(key.GetValue(""), ProgId))
        {
            key.DeleteValue("", throwOnMissingValue: false);
        }

        using (var openWith = key.OpenSubKey("OpenWithProgids", writable: true))
        {
            openWith?.DeleteValue(ProgId, throwOnMissingValue: false);
        }

        // Example: a .csv key left with only an empty OpenWithProgids subkey counts as empty and
        // is deleted; if another program set the default value, ValueCount is 1 and the key stays.
        var emptyOpenWith = key.SubKeyCount == 1
            && key.GetSubKeyNames()[0].Equals("OpenWithProgids", StringComparison.OrdinalIgnoreCase)
            && IsEmpty(key, "OpenWithProgids");

        if (key.ValueCount == 0 && (key.SubKeyCount == 0 || emptyOpenWith))
        {
            key.Close();
            Registry.CurrentUser.DeleteSubKeyTree($@"{Classes}\{extension}", throwOnMissingSubKey: false);
        }
    }

    private static void SetIconAndCommand(RegistryKey key)
    {
        using (var defaultIcon = key.CreateSubKey("DefaultIcon"))
        {
            // The ,0 suffix selects the first icon resource in the executable.
            defaultIcon.SetValue("", $"\"{Executable}\",0");
        }

        using var command = key.CreateSubKey(@"shell\open\command");
        command.SetValue("", OpenCommand);
    }

    private static void DeleteIfOurs(string path)
    {
        using (var command = Registry.CurrentUser.OpenSubKey($@"{path}\shell\open\command"))
        {
            // A missing command key, or one pointing at a different executable path, returns
            // without deleting anything.
            if (command?.GetValue("") is not string value || !value.Contains(Executable, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        Registry.CurrentUser.DeleteSubKeyTree(path, throwOnMissingSubKey: false);
    }

    private static bool IsEmpty(RegistryKey parent, string name)
    {
        using var key = parent.OpenSubKey(name);
        return key is null || (key.ValueCount == 0 && key.SubKeyCount == 0);
    }

    private static void NotifyShell()
    {
        SHChangeNotify(ShcneAssocChanged, ShcnfIdList, 0, 0);
    }
}
