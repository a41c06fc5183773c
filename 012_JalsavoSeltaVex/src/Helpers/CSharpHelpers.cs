namespace Jalsavo.SeltaVex.Helpers;


/// <summary>
/// Helpers for debug tools
/// </summary>
public static class CSharpHelpers
{
    /// <summary>
    /// Touches the given instance so it counts as used (does nothing meaningful at runtime)
    /// </summary>
    public static void Touch(this object instance)
    {
        // The call to GetType makes a null instance throw NullReferenceException.
        _ = instance.GetType();
    }
}
