using System;
using System.Collections.Generic;

namespace Jalsavo.ElementsHub.Client.Model;

/// <summary>A command a device offers.</summary>
public partial class DeviceCommandDefinition
{
    /// <summary>Gets or sets the identifier.</summary>
    public string Identifier { get; set; }

    /// <summary>Gets or sets the title.</summary>
    public string Title { get; set; }

    /// <summary>Gets or sets the category.</summary>
    public string Category { get; set; }

    /// <summary>Gets or sets the description.</summary>
    public string Description { get; set; }

    /// <summary>Gets or sets the parameters.</summary>
    public List<object> Parameters { get; set; }
}
