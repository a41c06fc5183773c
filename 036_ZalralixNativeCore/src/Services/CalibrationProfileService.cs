/*
 * Wraps the calibration profile store behind the service interface, awaiting the database
 * provider's initialization before each read, save or delete reaches CalibrationProfileDb.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.ImageLab;
using Jalsavo.Vault.Database;

namespace Zalralix.NativeCore.Services
{
    public class CalibrationProfileService : ICalibrationProfileService
    {
        private IDbProvider dbProvider;
        
        public CalibrationProfileService(IDbProvider dbProvider)
        {
            this.dbProvider = dbProvider;
        }
    
        public async Task<List<CalibrationProfile>> GetProfiles()
        {
            await dbProvider.WaitForInitialization();
            return await dbProvider.CalibrationProfileDb.GetProfiles();
        }
    
        public async Task<CalibrationProfile> SaveProfile(CalibrationProfile profile)
        {
            await dbProvider.WaitForInitialization();
            // The timestamp is set on the passed object before the branch, so the caller's
            // instance carries the new UpdatedAt whether it is added or updated.
            profile.UpdatedAt = System.DateTimeOffset.UtcNow;
            // A null or empty Identifier marks a new profile, which is added and the store's
            // returned object handed back; otherwise the existing record is updated and the same
            // object is returned.
            if (string.IsNullOrEmpty(profile.Identifier))
            {
                return await dbProvider.CalibrationProfileDb.AddProfile(profile);
            }
            else
            {
                await dbProvider.CalibrationProfileDb.UpdateProfile(profile);
                return profile;
            }
        }
    
        public async Task DeleteProfile(string id)
        {
            await dbProvider.WaitForInitialization();
            await dbProvider.CalibrationProfileDb.DeleteProfile(id);
        }
    }
}
