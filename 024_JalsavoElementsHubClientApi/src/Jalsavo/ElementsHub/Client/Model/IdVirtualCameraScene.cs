using System;
using System.Collections.Generic;

namespace Jalsavo.ElementsHub.Client.Model;

/// <summary>Selects a scene of a virtual ID camera.</summary>
public partial class IdVirtualCameraScene
{
    /// <summary>Gets or sets the scene.</summary>
    public string Scene { get; set; }
}
