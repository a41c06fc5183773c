namespace Jalsavo.ElementsHub.Business.Licensing;

/// <summary>
/// Licence module identifiers of features the hub itself gates.
/// </summary>
public static class HubModuleIds
{
    /// <summary>Continuous measurement runs on real (non-mock) devices.</summary>
    public static readonly Guid ContinuousMeasurement = new("095f86a2-c6ec-4178-ae05-376117225512");
}
