/*
 * Answers the shared converter's metadata questions for one property by reading its DbInfo and
 * DbContainerAttribute through reflection. Each Try method returns whether the attribute exists
 * and fills its out value either way.
 */
using System.Reflection;
using Jalsavo.Sdk.Devices.Business.Attributes;
using Jalsavo.Sdk.Devices.Business.Converters;

namespace Jalsavo.Sdk.Devices.Tams.Business.Converters;

/// <summary>
/// Translates the <c>[DbInfo]</c> and <c>[DbContainer]</c>
/// attributes on a reading property into the metadata bundle the shared
/// <see cref="MeasurementComponentToResultConverterBase{TResult}"/> consumes.
/// </summary>
public sealed class TamsMetadataAdapter : IResultMetadataAdapter
{
    public bool TryGetDbInfo(PropertyInfo property, out DbInfoDescriptor descriptor)
    {
        var dbInfo = property.GetCustomAttribute<DbInfo>();
        if (dbInfo is null)
        {
            // Callers must test the return value: on false the descriptor is its default and
            // carries no attribute data.
            descriptor = default;
            return false;
        }

        descriptor = new DbInfoDescriptor(
            DbLocationId: dbInfo.DbLocationId,
            DbLocationName: dbInfo.DbLocationName,
            IsMetaData: dbInfo.IsMetaData,
            HierarchicalContainers: dbInfo.HierarchicalContainers);
        return true;
    }

    public bool TryGetDbContainerName(PropertyInfo property, out string containerName)
    {
        var anchor = property.GetCustomAttribute<DbContainerAttribute>();
        // An absent attribute yields an empty name rather than null, and so does a present one
        // whose ContainerName is null, though only the absent case returns false.
        containerName = anchor?.ContainerName ?? string.Empty;
        return anchor is not null;
    }
}
