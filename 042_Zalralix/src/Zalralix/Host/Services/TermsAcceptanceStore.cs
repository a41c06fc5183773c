/*
 * Stores whether the terms of use were accepted, as a JSON file in the application config folder.
 * The terms count as accepted only when the stored version equals TermsVersion, so changing that
 * constant asks every installation again. The file is read once when the instance is created.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Zalralix.NativeCore;
using Zalralix.Services.Legal;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.Host.Services;

/// <summary>
///     Records that the terms of use were read and accepted, per installation.
/// </summary>
public sealed class TermsAcceptanceStore : ITermsAcceptance
{
    private const string TermsVersion = "2026-10-15";
    private static readonly string FilePath = Path.Combine(Constants.ApplicationConfigPath, "terms-acceptance.json");
    /// <summary>
    /// A missing or unreadable file yields null, which means the terms are not accepted.
    /// </summary>
    private string? _acceptedVersion = Load()?.Version;

    public bool IsAvailable => true;

    public bool IsAccepted => _acceptedVersion == TermsVersion;

    public void Accept()
    {
        var state = new State { Version = TermsVersion, AcceptedOnUtc = DateTimeOffset.UtcNow };
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // The file is written to a temporary file and then moved over the target with
            // overwrite, so the real file is replaced whole.
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(state, TermsAcceptanceJsonContext.Default.State));
            File.Move(temp, FilePath, true);
        }
        catch (Exception ex)
        {
            RLog.Warning(ex, "Could not persist the terms acceptance to {Path}", FilePath);
        }

        // This is set even when writing failed, so acceptance holds for this run but is asked for
        // again on the next start.
        _acceptedVersion = state.Version;
        RLog.Info("Terms of use version {Version} accepted", state.Version);
    }

    private static State? Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // JSON that is a literal null also gives null here.
                return JsonSerializer.Deserialize(File.ReadAllText(FilePath),
                    TermsAcceptanceJsonContext.Default.State);
            }
        }
        catch (Exception ex)
        {
            RLog.Warning(ex, "Could not read the terms acceptance from {Path}", FilePath);
        }

        return null;
    }

    public sealed class State
    {
        public string Version { get; set; } = "";
        public DateTimeOffset AcceptedOnUtc { get; set; }
    }
}

[JsonSerializable(typeof(TermsAcceptanceStore.State))]
internal partial class TermsAcceptanceJsonContext : JsonSerializerContext;
