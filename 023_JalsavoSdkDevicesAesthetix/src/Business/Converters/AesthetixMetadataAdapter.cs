/*
 * Turns the DbInfo and DbContainerAttribute attributes on a property into plain values using
 * reflection. Each Try method returns false when its attribute is absent.
 */
#region

using System.Reflection;
using Jalsavo.Sdk.Devices.Business.Attributes;
using Jalsavo.Sdk.Devices.Business.Converters;

#endregion

namespace Jalsavo.Sdk.Devices.Aesthetix.Business.Converters;

/// <summary>Reflection-backed implementation of <see cref="IResultMetadataAdapter" /></summary>
public sealed class AesthetixMetadataAdapter : IResultMetadataAdapter
{
    #region Methods

    /// <inheritdoc />
    public bool TryGetDbInfo(PropertyInfo property, out DbInfoDescriptor descriptor)
    {
        var info = property.GetCustomAttribute<DbInfo>();
        if (info is null)
        {
            descriptor = default;
            return false;
        }

        // The descriptor takes the attribute's location id, location name, metadata flag and
        // hierarchical containers as they stand.
        descriptor = new DbInfoDescriptor(
            info.DbLocationId, info.DbLocationName, info.IsMetaData, info.HierarchicalContainers);
        return true;
    }

    /// <inheritdoc />
    public bool TryGetDbContainerName(PropertyInfo property, out string containerName)
    {
        var container = property.GetCustomAttribute<DbContainerAttribute>();
        // A missing attribute still yields a non-null empty name.
        containerName = container?.ContainerName ?? string.Empty;
        return container is not null;
    }

    #endregion
}
