namespace Jalsavo.SeltaVex.Helpers;

using System;

/// <summary>
/// Id helper docs
/// </summary>
public static class IdHelpers
{
    /// <summary>
    /// Generates a new unique ID.
    /// </summary>
    public static string GetUniqueId()
    {
        // Removing the dashes from a GUID leaves 32 lowercase hex characters.
        return Guid.NewGuid().ToString().Replace("-", "");
    }
}
