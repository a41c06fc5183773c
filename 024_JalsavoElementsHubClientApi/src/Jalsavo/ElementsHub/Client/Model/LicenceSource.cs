using System;
using System.Collections.Generic;

namespace Jalsavo.ElementsHub.Client.Model;

/// <summary>A file or directory the hub scans for licence tokens.</summary>
public partial class LicenceSource
{
    /// <summary>Gets or sets the path.</summary>
    public string Path { get; set; }

    /// <summary>Gets or sets the exists.</summary>
    public bool Exists { get; set; }

    /// <summary>Gets or sets the token count.</summary>
    public int TokenCount { get; set; }
}
