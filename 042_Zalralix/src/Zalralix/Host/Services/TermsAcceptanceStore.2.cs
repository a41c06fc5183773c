/*
 * Remembers which version of the licence terms the person accepted, as a small JSON file in the
 * user data folder, using the source-generated TermsAcceptanceJsonContext for serialization.
 * HasAccepted is true only when the stored version equals the one asked about, so a new version
 * string brings the terms back. Read and write failures are logged and swallowed: an unreadable
 * file counts as not accepted, and a failed save means the terms appear again next start.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.Host.Services;

/// <summary>Whether the person already accepted the customer licence terms here, so the terms screen only appears once.</summary>
internal static class TermsAcceptanceStore
{
    internal static bool HasAccepted(string version)
    {
        // Ordinal string comparison; a missing file, an unreadable file or a file holding JSON
        // null all load as null and give false.
        return Load()?.Version == version;
    }

    internal static void Accept(string version)
    {
        // Overwrites the whole file, so only the most recently accepted version is kept.
        Save(new State { Version = version, AcceptedOnUtc = DateTimeOffset.UtcNow });
    }

    private static string Location => Path.Combine(RilNetSettings.UserDataFolderPath, "TermsAcceptance.json");

    private static State? Load()
    {
        try
        {
            if (File.Exists(Location))
            {
                return JsonSerializer.Deserialize(File.ReadAllText(Location), TermsAcceptanceJsonContext.Default.State);
            }
        }
        catch (Exception e)
        {
            RLog.Warning(e, "Terms acceptance could not be read from {Path}, the licence terms are shown again", Location);
        }

        return null;
    }

    private static void Save(State accepted)
    {
        try
        {
            var directory = Path.GetDirectoryName(Location);

            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(Location, JsonSerializer.Serialize(accepted, TermsAcceptanceJsonContext.Default.State));
        }
        catch (Exception e)
        {
            RLog.Warning(e, "Terms acceptance could not be saved to {Path}", Location);
        }
    }

    internal sealed class State
    {
        public string Version { get; set; } = "";
        public DateTimeOffset AcceptedOnUtc { get; set; }
    }
}

[JsonSerializable(typeof(TermsAcceptanceStore.State))]
internal sealed partial class TermsAcceptanceJsonContext : JsonSerializerContext;
