using System.Collections.Generic;
using System.Threading.Tasks;
using Jalsavo.DataVault.Entities.Business.ImageLab;

namespace Zalralix.Services;

/// <summary>
/// Calibration profiles for ImageLab device correction. Stored as a Vault ref:set, so they sync with the
/// account and migrate from MetrView 2 along with everything else there.
/// </summary>
public interface ICalibrationProfileService
{
    /// <summary>All profiles currently known to the Vault.</summary>
    Task<List<CalibrationProfile>> GetProfiles();

    /// <summary>
    /// Inserts or replaces a profile. A saved profile clears <see cref="CalibrationProfile.IsTemporary"/>;
    /// temporary profiles are never passed here.
    /// </summary>
    Task<CalibrationProfile> SaveProfile(CalibrationProfile profile);

    /// <summary>Removes a profile.</summary>
    Task DeleteProfile(string id);
}
