using System;
using System.Collections.Generic;

namespace Jalsavo.ElementsHub.Client.Model;

/// <summary>The absolute path of a licence source to register or unregister.</summary>
public partial class RegisterLicenceSourceRequest
{
    /// <summary>Gets or sets the path.</summary>
    public string Path { get; set; }
}
