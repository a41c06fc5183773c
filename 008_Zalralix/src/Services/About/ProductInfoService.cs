/*
 * Collects the running application's version, build and runtime details into one ProductInfo,
 * together with the versions of a companion hub and its kernel found on disk. Read combines static
 * build data with Components. Components prefers a hub folder under the application base directory
 * and falls back to an installed location, which exists only on Windows. Hub reads a JSON manifest
 * and otherwise uses the executable's file version. Category pulls a letters-only label from
 * version build metadata. I/O, access and JSON errors are logged or turned into null instead of
 * thrown.
 */
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Zalralix.Helpers;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.SeltaVex.Logger;
using CoreIO = System.IO;

namespace Zalralix.Services.About;

public sealed class ProductInfoService
{
    private const string HubFolder = "ElementsHub";
    private const string KernelPath = "lib/AesthetixKernel/bin/Aesthetix.exe";
    private readonly string _baseDirectory;
    private readonly string? _installedHubDirectory;

    /// <summary>
    /// The parameterless constructor uses the process base directory; the two-argument one lets
    /// callers choose both locations.
    /// </summary>
    public ProductInfoService()
        : this(AppContext.BaseDirectory, InstalledHub())
    { }

    public ProductInfoService(string baseDirectory, string? installedHubDirectory)
    {
        _baseDirectory = baseDirectory;
        _installedHubDirectory = installedHubDirectory;
    }

    /// <summary>
    /// Components runs on every call, so the disk is checked again each time Read is used.
    /// </summary>
    public ProductInfo Read()
        => new(
            AppHelpers.GetCurrentVersion(Assembly.GetEntryAssembly() ?? typeof(ProductInfoService).Assembly),
            BuildInfo.Category,
            BuildInfo.BuildTime,
            BuildInfo.Commit,
            BuildInfo.BuildNumber,
            RuntimeInformation.FrameworkDescription,
            RuntimeInformation.OSDescription,
            RuntimeInformation.ProcessArchitecture.ToString(),
            Components());

    private IReadOnlyList<BundledComponent> Components()
    {
        var bundledHub = CoreIO.Path.Combine(_baseDirectory, "lib", HubFolder);
        // The bundled folder wins over the installed one; isBundled is true only for the bundled
        // folder, and if neither exists no components are listed.
        var (hubDirectory, isBundled) = CoreIO.Directory.Exists(bundledHub)
            ? (bundledHub, true)
            : _installedHubDirectory is not null && CoreIO.Directory.Exists(_installedHubDirectory)
                ? (_installedHubDirectory, false)
                : ((string?)null, false);

        if (hubDirectory is null)
        {
            return Array.Empty<BundledComponent>();
        }

        var components = new List<BundledComponent>();
        var hub = Hub(hubDirectory, isBundled);
        if (hub is not null)
        {
            components.Add(hub);
        }

        // The kernel path is relative to whichever hub folder was chosen, and it is listed even
        // when no hub entry could be built.
        var kernelVersion = FileVersion(CoreIO.Path.Combine(hubDirectory, KernelPath));
        if (kernelVersion is not null)
        {
            components.Add(new BundledComponent("Aesthetix Kernel", kernelVersion, null, Category(kernelVersion), isBundled));
        }

        return components;
    }

    private static BundledComponent? Hub(string directory, bool isBundled)
    {
        var manifestPath = CoreIO.Path.Combine(directory, "bundle.json");
        if (CoreIO.File.Exists(manifestPath))
        {
            try
            {
                using var document = JsonDocument.Parse(CoreIO.File.ReadAllText(manifestPath));
                var root = document.RootElement;
                var version = Text(root, "version");
                // A manifest without a usable version string falls through to the executable check
                // below, and so does a manifest that failed to read or parse.
                if (version is not null)
                {
                    // A buildTime without an offset is taken as UTC, and an unparsable one becomes
                    // null; the manifest's category is preferred over one derived from the
                    // version.
                    return new BundledComponent(
                        "Elements Hub",
                        version,
                        Text(root, "buildTime") is { } time
                        && DateTimeOffset.TryParse(time, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var built)
                            ? built
                            : null,
                        Text(root, "category") ?? Category(version),
                        isBundled);
                }
            }
            catch (Exception exception) when (exception is CoreIO.IOException or JsonException or UnauthorizedAccessException)
            {
                RLog.Warning("About: the Elements Hub bundle info cannot be read: {Message}", exception.Message);
            }
        }

        var executable = FileVersion(CoreIO.Path.Combine(directory, "ElementsHub.exe"));
        return executable is null
            ? null
            : new BundledComponent("Elements Hub", executable, null, Category(executable), isBundled);
    }

    /// <summary>
    /// Yields null unless root is an object and the property is a non-blank string, so numbers,
    /// nulls and blanks all count as missing.
    /// </summary>
    private static string? Text(JsonElement root, string property)
        => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(property, out var value)
            && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()
            : null;

    private static string? FileVersion(string path)
    {
        if (!CoreIO.File.Exists(path))
        {
            return null;
        }

        try
        {
            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
            // ProductVersion is preferred and trimmed; if it is blank, FileVersion is returned
            // untrimmed, and that can itself be null.
            return string.IsNullOrWhiteSpace(info.ProductVersion) ? info.FileVersion : info.ProductVersion.Trim();
        }
        catch (Exception exception) when (exception is CoreIO.IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Takes the text after the first '+' up to the next '.' and keeps it only if it is non-empty
    /// and all letters. For example, "1.2.0+beta.5" gives "beta", "1.2.0+abc123" gives null because
    /// it contains digits, and "1.2.0" gives null because it has no '+'.
    /// </summary>
    public static string? Category(string version)
    {
        var metadata = version.IndexOf('+');
        if (metadata < 0)
        {
            return null;
        }

        var identifier = version[(metadata + 1)..];
        var end = identifier.IndexOf('.');
        var category = end < 0 ? identifier : identifier[..end];
        return category.Length > 0 && category.All(char.IsLetter) ? category : null;
    }

    // %LOCALAPPDATA%\com.jalsavoinstruments.elements-hub.release\current
    private static string? InstalledHub()
        => OperatingSystem.IsWindows()
            ? CoreIO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "com.jalsavoinstruments.elements-hub.release",
                "current")
            : null;
}
