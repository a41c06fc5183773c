using System;
using System.Collections.Generic;

namespace Jalsavo.ElementsHub.Client.Model;

/// <summary>The measurements decoded from an uploaded file.</summary>
public partial class DecodedMeasurementResponse
{
    /// <summary>Gets or sets the file name.</summary>
    public string FileName { get; set; }

    /// <summary>Gets or sets the file size.</summary>
    public long FileSize { get; set; }

    /// <summary>Gets or sets the import results.</summary>
    public List<object> ImportResults { get; set; }

    /// <summary>Gets or sets the measurements.</summary>
    public List<object> Measurements { get; set; }
}
