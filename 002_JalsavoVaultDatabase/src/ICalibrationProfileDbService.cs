using Jalsavo.DataVault.Entities.Business.ImageLab;

namespace Jalsavo.Vault.Database;

/// <summary>
/// Calibration profiles stored in the vault; unlike the other services these methods take no vault
/// id.
/// </summary>
public interface ICalibrationProfileDbService
{
    /// <summary>
    /// Returns every calibration profile stored in the vault, newest
    /// <c>modified</c> timestamp last (callers re-sort if they need a
    /// specific ordering).
    /// </summary>
    Task<List<CalibrationProfile>> GetProfiles();

    /// <summary>Returns the profile with the given identifier, or null.</summary>
    Task<CalibrationProfile?> GetProfile(string id);

    /// <summary>
    /// Inserts the profile and returns the persisted entity (with its
    /// server-generated date). Password handling on
    /// <see cref="CalibrationProfile.Password"/> follows the same rules
    /// as tolerance profiles: plaintext is hashed on write with
    /// <c>SHA256(Username + salt + password)</c>, and pre-hashed values
    /// (64-hex) are accepted unchanged.
    /// </summary>
    Task<CalibrationProfile> AddProfile(CalibrationProfile profile);

    /// <summary>Replaces the stored profile (matched on identifier).</summary>
    Task UpdateProfile(CalibrationProfile profile);

    /// <summary>
    /// Removes the profile. Returns true when a row was actually removed,
    /// false when the identifier was unknown.
    /// </summary>
    Task<bool> DeleteProfile(string id);
}
