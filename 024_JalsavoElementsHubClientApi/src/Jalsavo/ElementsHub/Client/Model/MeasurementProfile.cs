using System;
using System.Collections.Generic;

namespace Jalsavo.ElementsHub.Client.Model;

/// <summary>A named set of measurement parameters of a device.</summary>
public partial class MeasurementProfile
{
    /// <summary>Gets or sets the identifier.</summary>
    public string Identifier { get; set; }

    /// <summary>Gets or sets the title.</summary>
    public string Title { get; set; }

    /// <summary>Gets or sets the description.</summary>
    public string Description { get; set; }

    /// <summary>Gets or sets the measurement key.</summary>
    public string MeasurementKey { get; set; }

    /// <summary>Gets or sets the parameters.</summary>
    public List<object> Parameters { get; set; }

    /// <summary>Gets or sets the required licence module id.</summary>
    public Guid? RequiredLicenceModuleId { get; set; }
}
