/*
 * Reads the DbInfo and DbContainerAttribute attributes from a property by reflection and exposes
 * them through the IResultMetadataAdapter try-pattern. TryGetDbInfo copies the attribute's four
 * values into a DbInfoDescriptor; TryGetDbContainerName gives an empty name and false when the
 * attribute is absent.
 */
using Jalsavo.Sdk.Devices.Business.Attributes;
using Jalsavo.Sdk.Devices.Business.Converters;
using System.Reflection;

namespace Jalsavo.Sdk.Devices.Id.Business.Converters
{
	public sealed class IdMetadataAdapter : IResultMetadataAdapter
	{
		public bool TryGetDbInfo(PropertyInfo property, out DbInfoDescriptor descriptor)
		{
			if (property.GetCustomAttribute<DbInfo>() is { } info)
			{
				descriptor = new DbInfoDescriptor(
					info.DbLocationId,
					info.DbLocationName,
					info.IsMetaData,
					info.HierarchicalContainers);
				return true;
			}

			descriptor = default;
			return false;
		}

		public bool TryGetDbContainerName(PropertyInfo property, out string containerName)
		{
			var containerAttribute = property.GetCustomAttribute<DbContainerAttribute>();
			containerName = containerAttribute?.ContainerName ?? string.Empty;
			return containerAttribute != null;
		}
	}
}
