using System;
using System.Collections.Generic;

namespace Jalsavo.ElementsHub.Client.Model;

/// <summary>Directories the hub services use.</summary>
public partial class ServiceSettings
{
    /// <summary>Gets or sets the data directory.</summary>
    public string DataDirectory { get; set; }

    /// <summary>Gets or sets the log directory.</summary>
    public string LogDirectory { get; set; }
}
