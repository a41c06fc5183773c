using System;
using System.Collections.Generic;

namespace Jalsavo.ElementsHub.Client.Model;

/// <summary>A device class the hub supports.</summary>
public partial class DeviceClass
{
    /// <summary>Gets or sets the identifier.</summary>
    public string Identifier { get; set; }

    /// <summary>Gets or sets the title.</summary>
    public string Title { get; set; }

    /// <summary>Gets or sets the is mock.</summary>
    public bool IsMock { get; set; }

    /// <summary>Gets or sets the image url.</summary>
    public string ImageUrl { get; set; }

    /// <summary>Gets or sets the capabilities.</summary>
    public List<string> Capabilities { get; set; }
}
