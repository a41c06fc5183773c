/*
 * Reads database attributes from result properties for the converter base. A DbInfo attribute
 * becomes a DbInfoDescriptor, and a DbContainerAttribute yields a container name, each reported
 * through a Try pattern.
 */
using System.Reflection;
using Jalsavo.Sdk.Devices.Business.Attributes;
using Jalsavo.Sdk.Devices.Business.Converters;
using Jalsavo.Sdk.Devices.BlueHaze.Models;

namespace Jalsavo.Sdk.Devices.BlueHaze.Business.Converters;

public sealed class BlueHazeMetadataAdapter : IResultMetadataAdapter
{
	public bool TryGetDbInfo(PropertyInfo property, out DbInfoDescriptor descriptor)
	{
		var attribute = property.GetCustomAttribute<DbInfo>();
		if (attribute is null)
		{
			descriptor = default;
			return false;
		}

		descriptor = new DbInfoDescriptor(
			attribute.DbLocationId,
			attribute.DbLocationName,
			attribute.IsMetaData,
			attribute.HierarchicalContainers,
			attribute.MimeType
		);
		return true;
	}

	public bool TryGetDbContainerName(PropertyInfo property, out string containerName)
	{
		var attribute = property.GetCustomAttribute<DbContainerAttribute>();
		// An absent attribute gives an empty name and a false result, so callers can tell it from
		// a real one.
		containerName = attribute?.ContainerName ?? string.Empty;
		return attribute is not null;
	}
}
