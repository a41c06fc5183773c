using System;
using System.Collections.Generic;

namespace Jalsavo.ElementsHub.Client.Model;

/// <summary>The measurement batches stored on a TAMS device.</summary>
public partial class TamsHarvestBatchList
{
    /// <summary>Gets or sets the serial.</summary>
    public string Serial { get; set; }

    /// <summary>Gets or sets the firmware.</summary>
    public string Firmware { get; set; }

    /// <summary>Gets or sets the harvest mode.</summary>
    public TamsHarvestMode HarvestMode { get; set; }

    /// <summary>Gets or sets the hashing running.</summary>
    public bool HashingRunning { get; set; }

    /// <summary>Gets or sets the batches.</summary>
    public List<object> Batches { get; set; }
}
