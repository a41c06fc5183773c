using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Jalsavo.SeltaVex.Licensing;

namespace Zalralix.NativeCore.Licensing;

/// <summary>
/// Supplies the public keys (PEM) embedded in this assembly to the licensing layer.
/// The keys are loaded once and cached in-process.
/// </summary>
public sealed class ZalralixLicenceKeyProvider : ILicenceKeyProvider
{
    private const string ResourceName = "Zalralix.NativeCore.Licensing.PublicKeys.json";

    /// <summary>
    /// Lazy defaults to thread-safe initialisation, so Load runs once per process; an exception it
    /// throws is cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<string>> CachedKeys =
        new(Load);

    public IReadOnlyList<string> GetPublicKeysPem() => CachedKeys.Value;

    private static IReadOnlyList<string> Load()
    {
        // Embedded as an assembly manifest resource (a JSON string[] of PEMs) rather than a
        // Content file, so it travels with the assembly instead of depending on the
        // application folder layout.
        using var stream = typeof(ZalralixLicenceKeyProvider).Assembly
            .GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"Embedded public key resource '{ResourceName}' not found.");

        using var reader = new StreamReader(stream);
        // A JSON null document yields an empty key list rather than null.
        return JsonSerializer.Deserialize<List<string>>(reader.ReadToEnd())
            ?? new List<string>();
    }
}
