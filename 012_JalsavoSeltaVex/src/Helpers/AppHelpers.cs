namespace Jalsavo.SeltaVex.Helpers;

using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

/// <summary>
/// Application helpers docs
/// </summary>
public static class AppHelpers
{
    /// <summary>The current client id</summary>
    public static readonly string ClientId = SystemHelper.GetUniqueHardwareId() ?? "---";

    /// <summary>The current session id</summary>
    public static readonly string SessionId = Guid.NewGuid().ToString().Replace("-", "");

    /// <summary>
    /// Gets the current application version from the assembly metadata
    /// </summary>
    /// <param name="assembly">The assembly to extract version from</param>
    public static string GetCurrentVersion(Assembly assembly)
    {
        // The informational version is preferred, and the assembly version is used only when it is
        // absent; "0.0.0" is the last resort.
        var infoVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString() ?? "0.0.0";

        // Only the exact string "0.0.0" gets the dev marker, so "0.0.0+abc" keeps its own
        // metadata.
        if (infoVersion == "0.0.0")
        {
            infoVersion = "0.0.0+devmachine";
        }

        // Split build metadata if present
        var parts = infoVersion.Split("+");
        var mainVersion = parts[0].Split(".");

        // Keep first 3 segments (Major.Minor.Patch)
        var appVersion = string.Join(".", mainVersion, 0, Math.Min(3, mainVersion.Length));

        // Semantic versioning allows build metadata after `+`
        if (parts.Length > 1)
        {
            // Only the text between the first and second "+" is kept, because parts[2] and later
            // are dropped.
            appVersion += "+" + parts[1];
        }

        return appVersion;
    }
}
