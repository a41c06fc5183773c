using System;
using System.Collections.Generic;

namespace Jalsavo.ElementsHub.Client.Model;

/// <summary>New settings for a running image stream.</summary>
public partial class ConfigureImageStreamRequest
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
