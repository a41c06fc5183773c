using Jalsavo.SeltaVex.Licensing;

namespace Jalsavo.ElementsHub.Business.Licensing;

/// <summary>
/// Supplies the public keys (PEM) the hub validates licence tokens with. It holds public keys
/// only; this build carries none, so no token validates and every licence is refused.
/// </summary>
public sealed class HubLicenceKeyProvider : ILicenceKeyProvider
{
    private static readonly IReadOnlyList<string> _publicKeysPem = Array.Empty<string>();

    public IReadOnlyList<string> GetPublicKeysPem() => _publicKeysPem;
}
