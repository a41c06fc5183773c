using System;

namespace Zalralix.Services;

/// <summary>Normalizes a hub URL and identifies remote hubs.</summary>
public static class ElementsHubAddress
{
    /// <summary>Trims slash; defaults to HTTP when scheme omitted.</summary>
    public static string? Normalize(string? value)
    {
        // Only a trailing slash is trimmed; whitespace alone becomes an empty string, which is
        // returned as it is, not prefixed.
        string? url = value?.Trim().TrimEnd('/');
        return !string.IsNullOrEmpty(url) && !url.Contains("://", StringComparison.Ordinal)
            ? $"http://{url}"
            : url;
    }

    /// <summary>True when the base points at another machine; loopback and localhost are local.</summary>
    public static bool IsRemote(string url)
    {
        // Text that does not parse as an absolute http or https URI counts as not remote.
        return Uri.TryCreate(url, UriKind.Absolute, out Uri? address)
            && (address.Scheme == Uri.UriSchemeHttp || address.Scheme == Uri.UriSchemeHttps)
            && !address.IsLoopback
            && !string.Equals(address.Host, "localhost", StringComparison.OrdinalIgnoreCase);
    }
}
