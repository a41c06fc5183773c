namespace Zalralix.Services.Open;

/// <summary>A share provider that finds no shares on any server.</summary>
public sealed class NoNetworkShareProvider : INetworkShareProvider
{
    /// <summary>
    /// Returns an empty list for every server, never null, including a null or empty name.
    /// </summary>
    public IReadOnlyList<string> Shares(string server) => Array.Empty<string>();
}
