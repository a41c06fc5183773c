using System;
using System.Collections.Generic;

namespace Jalsavo.ElementsHub.Client.Model;

/// <summary>Update state of the hub.</summary>
public partial class AppUpdateInfoDtoV1
{
    /// <summary>Gets or sets the current version.</summary>
    public string CurrentVersion { get; set; }

    /// <summary>Gets or sets the available version.</summary>
    public string AvailableVersion { get; set; }

    /// <summary>Gets or sets the update available.</summary>
    public bool UpdateAvailable { get; set; }

    /// <summary>Gets or sets the update downloaded.</summary>
    public bool UpdateDownloaded { get; set; }

    /// <summary>Gets or sets the pending restart.</summary>
    public bool PendingRestart { get; set; }

    /// <summary>Gets or sets the portable.</summary>
    public bool Portable { get; set; }

    /// <summary>Gets or sets the installed.</summary>
    public bool Installed { get; set; }
}
