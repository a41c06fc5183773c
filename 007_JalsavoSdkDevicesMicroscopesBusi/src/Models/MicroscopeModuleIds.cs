namespace Jalsavo.Sdk.Devices.Microscopes.Models;

/// <summary>
/// Licence module identifiers of the microscope driver.
/// </summary>
public static class MicroscopeModuleIds
{
    public static readonly Guid Microscope = new("5b8e2f4c-93a1-4d6e-b0c7-2a4f81d6e935");
}
