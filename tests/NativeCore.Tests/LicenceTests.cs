/*
 * Checks that a licence token that no shipped key can verify is rejected on import and never
 * listed as valid. Each test gets its own configuration folder, set before any service is built,
 * and the folder is deleted in Dispose.
 */
using System.Text;
using Jalsavo.SeltaVex.Licensing;
using Zalralix.NativeCore;
using Zalralix.NativeCore.Services;

namespace NativeCore.Tests;

public sealed class LicenceTests : IDisposable
{
    private readonly string _config = Directory.CreateTempSubdirectory("licence-").FullName;

    public LicenceTests()
    {
        Constants.ConfigureApplicationConfigPath(_config);
        // No revocation sync: this machine reaches no licensing server.
        Directory.CreateDirectory(Path.Combine(_config, "Settings"));
        File.WriteAllText(Path.Combine(_config, "Settings", "LicencePlatform.json"), """{ "baseUrl": "" }""");
    }

    /// <summary>
    /// Deletes the whole folder along with everything the services wrote into it.
    /// </summary>
    public void Dispose() => Directory.Delete(_config, true);

    [Fact]
    public async Task A_token_no_shipped_key_verifies_is_refused_and_not_stored()
    {
        // Encodes one token part as unpadded base64url, the form JWT segments use.
        static string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The header and claims are well formed; only the signature part is not one any shipped
        // key would accept.
        var token = Part("""{"alg":"RS256","typ":"JWT"}""") + "." +
                    Part("""{"TokenType":"Feature","FeatureID":"e7246157-e0fe-4e8a-9427-e3cb0e297a08","exp":4102444800}""") + ".c2lnbmF0dXJl";
        var file = Path.Combine(_config, "licence.jwt");
        await File.WriteAllTextAsync(file, token);

        var licences = new LicenceManagerService();
        var result = await licences.ImportFiles([file]);

        // The file is counted as rejected, not merely skipped.
        Assert.Equal(0, result.Imported);
        Assert.Equal(1, result.Rejected);
        var listed = await licences.GetLicences();
        Assert.DoesNotContain(listed, licence => licence.Status == TokenStatus.Valid);
    }
}
