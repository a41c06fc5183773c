using System.Collections.Generic;

namespace Jalsavo.SeltaVex.Licensing.Platform;

/// <summary>Licence revocations reported since a sync cursor, and the cursor to continue from.</summary>
public sealed record RevocationDelta(IReadOnlyList<string> Revoked, string AsOf);
