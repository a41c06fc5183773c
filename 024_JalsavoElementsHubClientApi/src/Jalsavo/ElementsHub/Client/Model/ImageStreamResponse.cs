using System;
using System.Collections.Generic;

namespace Jalsavo.ElementsHub.Client.Model;

/// <summary>An active image stream of a device source.</summary>
public partial class ImageStreamResponse
{
    /// <summary>Gets or sets the device id.</summary>
    public string DeviceId { get; set; }

    /// <summary>Gets or sets the source key.</summary>
    public string SourceKey { get; set; }

    /// <summary>Gets or sets the exposure time milliseconds.</summary>
    public double? ExposureTimeMilliseconds { get; set; }

    /// <summary>Gets or sets the scale factor.</summary>
    public double ScaleFactor { get; set; }

    /// <summary>Gets or sets the mime type.</summary>
    public string MimeType { get; set; }

    /// <summary>Gets or sets the quality.</summary>
    public double Quality { get; set; }

    /// <summary>Gets or sets the status.</summary>
    public string Status { get; set; }

    /// <summary>Gets or sets the started at.</summary>
    public DateTimeOffset StartedAt { get; set; }
}
