/*
 * Satisfies ICalibrationProfileService without any storage: no profiles are listed, saving returns
 * the given profile unchanged, and deleting does nothing.
 */
using Jalsavo.DataVault.Entities.Business.ImageLab;

namespace Zalralix.Services
{
    public class NoOpCalibrationProfileService : ICalibrationProfileService
    {
        public Task<List<CalibrationProfile>> GetProfiles()
        {
            return Task.FromResult(new List<CalibrationProfile>());
        }

        public Task<CalibrationProfile> SaveProfile(CalibrationProfile profile)
        {
            return Task.FromResult(profile);
        }

        public Task DeleteProfile(string id)
        {
            return Task.CompletedTask;
        }
    }
}
