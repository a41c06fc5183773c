namespace Zalralix.Mcp;

/// <summary>
///     Server configuration: the enable switch and the local port.
/// </summary>
public sealed record ZalralixMcpOptions
{
    /// <summary>
    /// Only checked by StartAsync; when false no host is built and nothing listens.
    /// </summary>
    public bool Enabled { init; get; } = true;

    public int Port { init; get; } = 42043;
}
