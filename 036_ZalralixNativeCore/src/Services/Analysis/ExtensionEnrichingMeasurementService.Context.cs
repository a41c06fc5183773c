using Zalralix.Analysis;
using Zalralix.Services.Analysis;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.NativeCore.Services.Analysis;

public partial class ExtensionEnrichingMeasurementService
{
    /// <summary>
    /// The active extensions of the bundle, each bound to the groups it declares over the bundle's metrics: an
    /// extension run on read computes per measurement, any other brings the results of its bundle run. Null when
    /// no group is active.
    /// </summary>
    private async Task<EnrichmentContext> BuildContext(MeasurementBundle bundle)
    {
        var active = await registry.GetActiveExtensions(bundle);
        if (active.Count == 0)
        {
            return null;
        }

        var extensionBundle = ExtensionMapping.ToExtensionBundle(bundle, registry.IsExtensionMetricId);
        var groups = new List<ActiveGroup>();
        foreach (var extension in active)
        {
            foreach (var group in extension.Extension.Declare(extensionBundle, extension.Configuration))
            {
                var results = extension.Extension.Info.Execution == ExtensionExecution.OnRead
                    ? null
                    : await extensionService.GetResults(extension.Extension, group, extension.Configuration);
                groups.Add(new ActiveGroup(extension, group, results));
            }
        }

        if (groups.Count == 0)
        {
            return null;
        }

        var context = new EnrichmentContext(groups);
        context.References = await ResolveReferences(bundle, context);
        return context;
    }
}
