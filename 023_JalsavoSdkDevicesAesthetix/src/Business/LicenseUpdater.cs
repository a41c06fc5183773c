/*
 * Fills the placeholders of a fixed URL template with a category, an asset name, a UTC timestamp
 * and a code from CryptoHelper. It downloads to a ".tmp" file beside the target, checks it with
 * LooksLikeLicenseFile, and only then moves it over the target.
 */
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.SeltaVex.Logger;

namespace Jalsavo.Sdk.Devices.Aesthetix.Business;

/// <summary>
/// Downloads the HALCON runtime license from the asset server.
/// </summary>
public class LicenseUpdater
{
    #region Constants
    private const string _licenseAssetDownloadUrl =
        "https://assets.licence-server.example/?category=CATEGORY&asset=ASSET&time=TIME&code=CODE";
    #endregion

    public async Task<bool> DownloadLatestLicenseFile(string targetLocation)
    {
        #region Logic
        RLog.Info("Starting license update...");

        try
        {
            // The same 14-digit UTC timestamp feeds both the code and the URL's TIME value, so the
            // two must come from this one variable.
            var fileTimestamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            var downloadCode = CryptoHelper.GenerateDownloadCode(["aesthetix-hardware", "license_RIL_full.dat", fileTimestamp]);
            var tempLocation = targetLocation + ".tmp";
            var downloadUrl = _licenseAssetDownloadUrl
                .Replace("CATEGORY", "aesthetix-hardware")
                .Replace("ASSET", "license_RIL_full.dat")
                .Replace("TIME", fileTimestamp)
                .Replace("CODE", downloadCode);

            await WebHelper.DownloadFile(downloadUrl, tempLocation, timeout: TimeSpan.FromMinutes(1));

            // If the download produced no file, the existing target is left untouched.
            if (File.Exists(tempLocation) is false)
                return false;

            if (LooksLikeLicenseFile(tempLocation) is false)
            {
                RLog.Error("The downloaded {filename} is not a HALCON license file. Keeping the license already on disk.", "license_RIL_full.dat");
                File.Delete(tempLocation);
                return false;
            }

            // This overwrite runs only after the check passes, so a file that fails the check
            // never replaces the existing licence.
            File.Move(tempLocation, targetLocation, true);

            return File.Exists(targetLocation);
        }
        catch (Exception ex)
        {
            RLog.Error(ex, "Unable to download {filename}.", "license_RIL_full.dat");
            return false;
        }
        #endregion
    }

    public static bool LooksLikeLicenseFile(string path)
    {
        #region Logic
        try
        {
            var length = new FileInfo(path).Length;
            // Accepts sizes from 256 bytes up to 16 MiB (16,777,216 bytes), inclusive.
            if (length < 256 || length > 16 * 1024 * 1024)
                return false;

            // Lines are read lazily. The scan stops at the first line that starts with the marker,
            // compared ordinally.
            foreach (var line in File.ReadLines(path))
            {
                if (line.StartsWith("LICENSE MVTec_HALCON", StringComparison.Ordinal))
                    return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            RLog.Error(ex, "Unable to inspect the downloaded {filename}.", "license_RIL_full.dat");
            // Any read error counts as not a licence file.
            return false;
        }
        #endregion
    }
}
