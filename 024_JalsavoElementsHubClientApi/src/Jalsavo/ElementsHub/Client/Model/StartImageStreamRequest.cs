using System;
using System.Collections.Generic;

namespace Jalsavo.ElementsHub.Client.Model;

/// <summary>Settings for starting an image stream.</summary>
public partial class StartImageStreamRequest
{
    /// <summary>Gets or sets the exposure time milliseconds.</summary>
    public double? ExposureTimeMilliseconds { get; set; }

    /// <summary>Gets or sets the scale factor.</summary>
    public double? ScaleFactor { get; set; }

    /// <summary>Gets or sets the mime type.</summary>
    public string MimeType { get; set; }

    /// <summary>Gets or sets the quality.</summary>
    public double? Quality { get; set; }
}
