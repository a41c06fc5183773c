using System;
using System.Collections.Generic;

namespace Jalsavo.ElementsHub.Client.Model;

/// <summary>A virtual ID camera of the developer tools and its current scene.</summary>
public partial class IdVirtualCamera
{
    /// <summary>Gets or sets the serial number.</summary>
    public string SerialNumber { get; set; }

    /// <summary>Gets or sets the scene.</summary>
    public string Scene { get; set; }

    /// <summary>Gets or sets the scenes.</summary>
    public List<string> Scenes { get; set; }
}
