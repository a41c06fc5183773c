using System.Reflection;
using AutomaticInterface;

namespace Jalsavo.SeltaVex.Services.Version;

[GenerateAutomaticInterface]
public class VersionService : IVersionService
{
    /// <summary>
    /// Returns the build-stamped version string, normalized to
    /// <c>MAJOR.MINOR.PATCH</c> plus an optional <c>+githash</c> suffix when
    /// such information is available.
    /// </summary>
    /// <example>
    /// host build: <c>"2.4.1.3+884692e34034238da3d627d063cba1296ba4ec07"</c> →
    /// result: <c>"2.4.1+884692e34034238da3d627d063cba1296ba4ec07"</c>
    /// </example>
    /// <example>
    /// non-host / fallback: <c>"1.0.0"</c> → unchanged
    /// </example>
    public string GetCurrentVersion()
    {
        // GetEntryAssembly is null when the process was started from unmanaged code, so the
        // version then comes from this library's own assembly.
        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

        // prefer InformationalVersion, which may carry a "+commit" suffix,
        // over the plain assembly version
        var raw = assembly
                      .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                  ?? assembly.GetName().Version?.ToString()
                  ?? "0.0.0";

        if ( raw == "0.0.0" )
            // fallback for when somehow no correct value was left in both
            // attributes
            raw = "0.0.0+devmachine";  // "0.0.0" is our 'undefined version'!

        var parts  = raw.Split( '+' );
        var header = parts.First().Split( '.' );
        var result = string.Join( ".", header.Take( 3 ) );
        if ( parts.Length > 1 )
            result += "+" + parts[1];

        return result;
    }
}
