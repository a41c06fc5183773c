using System;
using System.Collections.Generic;

namespace Jalsavo.ElementsHub.Client.Model;

/// <summary>Triggers a measurement on a connected device.</summary>
public partial class TriggerMeasurementRequest
{
    /// <summary>Gets or sets the measurement key.</summary>
    public string MeasurementKey { get; set; }

    /// <summary>Gets or sets the profile id.</summary>
    public string ProfileId { get; set; }

    /// <summary>Gets or sets the parameters.</summary>
    public List<object> Parameters { get; set; }

    /// <summary>Gets or sets the container format.</summary>
    public string ContainerFormat { get; set; }
}
