/*
 * Serves files listed in a JSON runtime manifest that maps request paths onto content-root
 * directories. TryLoadForEntryAssembly finds the manifest near the app base directory, and TryLoad
 * builds one physical provider per existing root plus a tree of path segments. GetFileInfo walks
 * that tree and returns an exact asset, or else probes the pattern roots at the deepest node it
 * reached. Directory listing and watching return empty results.
 */
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.FileProviders.Physical;
using Microsoft.Extensions.Primitives;

namespace CorUI.Services.StaticWebAssets;

/// <summary>
/// Serves files described by the build-generated static web asset runtime manifest
/// (<c>&lt;assembly&gt;.staticwebassets.runtime.json</c>), resolving each request
/// against the manifest's content roots.
/// </summary>
public sealed class ManifestStaticWebAssetFileProvider : IFileProvider
{
    /// <summary>
    /// Indexed by the manifest's ContentRootIndex; an entry is null when its directory did not
    /// exist at load time.
    /// </summary>
    private readonly IFileProvider?[] _contentRoots;
    private readonly Node _root;

    private ManifestStaticWebAssetFileProvider(
        IFileProvider?[] contentRoots,
        Node root)
    {
        _contentRoots = contentRoots;
        _root = root;
    }

    public static ManifestStaticWebAssetFileProvider? TryLoadForEntryAssembly()
    {
        var entry = Assembly.GetEntryAssembly()?.GetName().Name;
        if (string.IsNullOrEmpty(entry)) return null;

        // Look for the manifest in the app base directory and up to four
        // parent directories above it.
        var fileName = entry + ".staticwebassets.runtime.json";
        var dir = AppContext.BaseDirectory;
        // GetDirectoryName returns null at a filesystem root, which ends the loop early; the first
        // candidate that exists is returned as-is, even if TryLoad fails on it.
        for (var i = 0; i < 5 && !string.IsNullOrEmpty(dir); i++, dir = Path.GetDirectoryName(dir))
        {
            var candidate = Path.Combine(dir, fileName);
            if (File.Exists(candidate)) return TryLoad(candidate);
        }
        return null;
    }

    public static ManifestStaticWebAssetFileProvider? TryLoad(string manifestPath)
    {
        // A missing file, malformed JSON, or missing or mistyped properties all yield null instead
        // of throwing.
        try
        {
            using var stream = File.OpenRead(manifestPath);
            using var doc = JsonDocument.Parse(stream);
            var root = doc.RootElement;

            var roots = root.GetProperty("ContentRoots").EnumerateArray()
                .Select(entry => entry.GetString() ?? "")
                .ToArray();

            var providers = new IFileProvider?[roots.Length];
            for (int i = 0; i < roots.Length; i++)
            {
                // PhysicalFileProvider needs an absolute path, hence GetFullPath on roots that may
                // be relative.
                if (Directory.Exists(roots[i]))
                    providers[i] = new PhysicalFileProvider(Path.GetFullPath(roots[i]));
            }

            var tree = Node.Parse(root.GetProperty("Root"));
            return new ManifestStaticWebAssetFileProvider(providers, tree);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public IFileInfo GetFileInfo(string subpath)
    {
        // Leading, trailing and doubled slashes are ignored: "/css//site.css" gives ["css",
        // "site.css"].
        var segments = subpath.Split('/', StringSplitOptions.RemoveEmptyEntries);

        var node = _root;
        int matched = 0;
        foreach (var segment in segments)
        {
            // Stops at the first segment that has no child; matched counts the consumed segments
            // and node is the deepest one reached.
            if (node.Children == null || !node.Children.TryGetValue(segment, out var next)) break;
            node = next;
            matched++;
        }

        // Exact match
        if (matched == segments.Length && node.Asset is { } asset)
            return FileFrom(asset.ContentRootIndex, asset.SubPath);

        // Pattern match from the deepest terminal node we could reach.
        if (node.Patterns != null)
        {
            // Only the deepest node's patterns are tried, in manifest order, against the
            // unconsumed segments. Example: reaching "lib" for "lib/a/b.js" probes "a/b.js" under
            // each pattern's root and returns the first file that exists.
            var remainder = string.Join('/', segments.Skip(matched));
            foreach (var pattern in node.Patterns)
            {
                var info = FileFrom(pattern.ContentRootIndex, remainder);
                if (info.Exists) return info;
            }
        }

        return new NotFoundFileInfo(subpath);
    }

    private IFileInfo FileFrom(int contentRootIndex, string subPath)
    {
        // Out-of-range indices behave like missing roots, so a bad index yields not-found rather
        // than an exception.
        var root = (contentRootIndex >= 0 && contentRootIndex < _contentRoots.Length)
            ? _contentRoots[contentRootIndex]
            : null;
        return root?.GetFileInfo(subPath) ?? new NotFoundFileInfo(subPath);
    }

    public IDirectoryContents GetDirectoryContents(string subpath) =>
        NotFoundDirectoryContents.Singleton;

    public IChangeToken Watch(string filter) => NullChangeToken.Singleton;

    private sealed record ManifestAsset(int ContentRootIndex, string SubPath);
    private sealed record ManifestPattern(int ContentRootIndex);

    /// <summary>
    /// One level of the manifest path: Children holds deeper segments, Asset is set when this exact
    /// path is a file, and Patterns lists the roots searched for paths below it.
    /// </summary>
    private sealed class Node
    {
        public Dictionary<string, Node>? Children { get; private init; }
        public ManifestAsset? Asset { get; private init; }
        public List<ManifestPattern>? Patterns { get; private init; }

        public static Node Parse(JsonElement element)
        {
            Dictionary<string, Node>? children = null;
            if (element.TryGetProperty("Children", out var childrenJson)
                && childrenJson.ValueKind == JsonValueKind.Object)
            {
                // Keys ignore case, so "CSS" and "css" reach the same child; a repeated or
                // case-differing name overwrites the earlier child.
                children = new Dictionary<string, Node>(StringComparer.OrdinalIgnoreCase);
                foreach (var prop in childrenJson.EnumerateObject())
                    children[prop.Name] = Parse(prop.Value);
            }

            ManifestAsset? asset = null;
            if (element.TryGetProperty("Asset", out var assetJson)
                && assetJson.ValueKind == JsonValueKind.Object)
            {
                asset = new ManifestAsset(
                    assetJson.GetProperty("ContentRootIndex").GetInt32(),
                    assetJson.GetProperty("SubPath").GetString() ?? "");
            }

            List<ManifestPattern>? patterns = null;
            if (element.TryGetProperty("Patterns", out var patternsJson)
                && patternsJson.ValueKind == JsonValueKind.Array)
            {
                patterns = new List<ManifestPattern>();
                foreach (var p in patternsJson.EnumerateArray())
                {
                    patterns.Add(new ManifestPattern(
                        p.GetProperty("ContentRootIndex").GetInt32()));
                }
            }

            return new Node { Children = children, Asset = asset, Patterns = patterns };
        }
    }
}
