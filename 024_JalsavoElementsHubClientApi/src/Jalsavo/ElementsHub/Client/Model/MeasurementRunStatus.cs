using System;
using System.Collections.Generic;

namespace Jalsavo.ElementsHub.Client.Model;

/// <summary>Status of a hub managed measurement run.</summary>
public partial class MeasurementRunStatus
{
    /// <summary>Gets or sets the identifier.</summary>
    public string Identifier { get; set; }

    /// <summary>Gets or sets the device identifier.</summary>
    public string DeviceIdentifier { get; set; }

    /// <summary>Gets or sets the device class.</summary>
    public string DeviceClass { get; set; }

    /// <summary>Gets or sets the serial number.</summary>
    public string SerialNumber { get; set; }

    /// <summary>Gets or sets the settings.</summary>
    public object Settings { get; set; }

    /// <summary>Gets or sets the state.</summary>
    public string State { get; set; }

    /// <summary>Gets or sets the started at.</summary>
    public DateTimeOffset StartedAt { get; set; }

    /// <summary>Gets or sets the ended at.</summary>
    public DateTimeOffset? EndedAt { get; set; }

    /// <summary>Gets or sets the end reason.</summary>
    public string EndReason { get; set; }

    /// <summary>Gets or sets the readings.</summary>
    public long Readings { get; set; }

    /// <summary>Gets or sets the failures.</summary>
    public long Failures { get; set; }

    /// <summary>Gets or sets the consecutive failures.</summary>
    public int ConsecutiveFailures { get; set; }

    /// <summary>Gets or sets the last error.</summary>
    public object LastError { get; set; }

    /// <summary>Gets or sets the last sequence.</summary>
    public long LastSequence { get; set; }

    /// <summary>Gets or sets the readings per second.</summary>
    public double ReadingsPerSecond { get; set; }

    /// <summary>Gets or sets the pending deliveries.</summary>
    public int PendingDeliveries { get; set; }
}
