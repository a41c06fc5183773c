using System.Collections.Generic;
using Jalsavo.DataVault.Entities.Business.Tuples;

namespace Zalralix.Services;

/// <summary>
/// Client side handle of the measurement database: the host side service and the on-device vault behind one
/// interface.
/// </summary>
public interface IDatabaseService
{
    /// <summary>Title, unit and device id of every measurement component, for the Open panel's header.</summary>
    IEnumerable<MeasurementComponentMetaTuple> GetMeasurementComponents();
}
