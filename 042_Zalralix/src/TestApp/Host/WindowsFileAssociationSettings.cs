/*
 * Exposes file-association settings backed by the settings store and ShellIntegration. Reads build
 * one entry per supported extension with its format name, its current state and whether it is a
 * default. Writes reload the stored set, apply one change, save it and re-register under a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Zalralix.Services;
using Jalsavo.SeltaVex.Logger;

namespace TestApp.Host;

/// <summary>Reads and changes the Zalralix file associations registered by this installation.</summary>
public sealed class WindowsFileAssociationSettings : IFileAssociationSettings
{
    private readonly Lock _lock = new();

    public bool IsAvailable => true;

    public IReadOnlyList<FileAssociation> GetAssociations()
    {
        var associated = FileAssociationSettingsStore.Load();
        return [.. ShellIntegration.Extensions.Select(extension => new FileAssociation(
            extension,
            ShellIntegration.FormatOf(extension),
            associated.Contains(extension),
            ShellIntegration.DefaultExtensions.Contains(extension)))];
    }

    /// <summary>Changes one association, saves it and registers the result.</summary>
    public void SetAssociated(string extension, bool associated)
    {
        lock (_lock)
        {
            var allowed = FileAssociationSettingsStore.Load().ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Add or Remove returning false means the extension was already in the requested
            // state, so nothing is saved, registered or logged; enabling an already allowed .raa
            // returns here.
            if (associated ? !allowed.Add(extension) : !allowed.Remove(extension))
            {
                return;
            }

            FileAssociationSettingsStore.Save(allowed);
            ShellIntegration.Register(allowed);
        }

        RLog.Info(
            "File association {Extension} {State} in the settings.",
            extension,
            associated ? "enabled" : "disabled");
    }
}
