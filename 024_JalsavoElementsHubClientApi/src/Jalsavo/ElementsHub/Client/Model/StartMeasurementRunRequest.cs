using System;
using System.Collections.Generic;

namespace Jalsavo.ElementsHub.Client.Model;

/// <summary>Configuration for a hub managed measurement run.</summary>
public partial class StartMeasurementRunRequest
{
    /// <summary>Gets or sets the measurement key.</summary>
    public string MeasurementKey { get; set; }

    /// <summary>Gets or sets the profile id.</summary>
    public string ProfileId { get; set; }

    /// <summary>Gets or sets the parameters.</summary>
    public List<object> Parameters { get; set; }

    /// <summary>Gets or sets the count.</summary>
    public int? Count { get; set; }

    /// <summary>Gets or sets the duration seconds.</summary>
    public double? DurationSeconds { get; set; }

    /// <summary>Gets or sets the interval ms.</summary>
    public int? IntervalMs { get; set; }

    /// <summary>Gets or sets the images.</summary>
    public object Images { get; set; }

    /// <summary>Gets or sets the max consecutive failures.</summary>
    public int? MaxConsecutiveFailures { get; set; }

    /// <summary>Gets or sets the meta.</summary>
    public object Meta { get; set; }

    /// <summary>Gets or sets the auto resume.</summary>
    public bool? AutoResume { get; set; }

    /// <summary>Gets or sets the minimum free disk mb.</summary>
    public int? MinimumFreeDiskMb { get; set; }
}
