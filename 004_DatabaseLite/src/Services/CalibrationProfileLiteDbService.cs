/*
 * Stores calibration profiles in the single LiteDB collection "calibration_profiles" and converts
 * between CalibrationProfile and its Lite DTO on every read and write. Ids are strings at the
 * entity boundary but ObjectId inside the collection. GetProfile and DeleteProfile therefore parse
 * the string with new ObjectId, which throws on a malformed id.
 */
using Database.Lite.Converters;
using Database.Lite.Entities;
using LiteDB;
using LiteDB.Async;
using Jalsavo.DataVault.Entities.Business.ImageLab;
using Jalsavo.Vault.Database;
using Jalsavo.Vault.Database.Exceptions;

namespace Database.Lite.Services
{
    /// <summary>
    /// LiteDB implementation for the calibration profile library.
    /// </summary>
    public class CalibrationProfileLiteDbService : ICalibrationProfileDbService
    {
        private readonly LiteDatabaseAsync _db;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="database">The LiteDB database.</param>
        public CalibrationProfileLiteDbService(LiteDatabaseAsync database)
        {
            _db = database;
        }

        private ILiteCollectionAsync<CalibrationProfileLiteDto> GetCollection()
        {
            // A new collection handle is fetched on every call, and no index is set up here.
            return _db.GetCollection<CalibrationProfileLiteDto>("calibration_profiles");
        }

        /// <inheritdoc/>
        public async Task<List<CalibrationProfile>> GetProfiles()
        {
            var profiles = await GetCollection().Query().ToListAsync();
            // Every document is loaded, and the sort by name is done in memory, ignoring case.
            return profiles.Select(dto => dto.ToEntity()).OrderBy(profile => profile.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <inheritdoc/>
        public async Task<CalibrationProfile?> GetProfile(string id)
        {
            var dto = await GetCollection().FindByIdAsync(new ObjectId(id));
            return dto?.ToEntity();
        }

        /// <inheritdoc/>
        public async Task<CalibrationProfile> AddProfile(CalibrationProfile profile)
        {
            var dto = profile.ToLiteDto();
            // InsertAsync returns the new id as a BsonValue. Casting it to ObjectId and storing it
            // on the DTO gives the returned entity its new identifier.
            dto.ObjectId = (ObjectId)await GetCollection().InsertAsync(dto);
            return dto.ToEntity();
        }

        /// <inheritdoc/>
        public async Task UpdateProfile(CalibrationProfile profile)
        {
            // An update has to match an existing document by id, so a profile with a null or empty
            // identifier is rejected before conversion.
            if (string.IsNullOrEmpty(profile.Identifier))
            {
                throw new VaultException("Cannot update a calibration profile without an identifier.");
            }

            await GetCollection().UpdateAsync(profile.ToLiteDto());
        }

        /// <inheritdoc/>
        public async Task<bool> DeleteProfile(string id)
        {
            // Returns false when no document has that id.
            return await GetCollection().DeleteAsync(new ObjectId(id));
        }
    }
}
