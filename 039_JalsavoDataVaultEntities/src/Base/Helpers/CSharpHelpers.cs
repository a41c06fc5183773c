namespace Jalsavo.DataVault.Entities.Base.Helpers;

public static class CSharpHelpers
{
    /// <summary>
    /// A handy extension method that simply gets the type of the instance passed to it. This is handy in cases where a DLL is loaded
    /// through reflection, but the DLL assembly will not actually be loaded for a while until it is needed.
    /// </summary>
    /// <param name="instance"></param>
    public static void Touch(this object instance)
    {
        // The returned type is not used; the call is made only for its effect on type loading.
        instance.GetType();
    }
}
