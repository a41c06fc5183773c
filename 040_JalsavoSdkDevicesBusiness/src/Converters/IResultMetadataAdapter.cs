/*
 * Contract for reading a property's storage description and container name, each by the Try
 * pattern.
 */
using System.Reflection;

namespace Jalsavo.Sdk.Devices.Business.Converters
{
    public interface IResultMetadataAdapter
    {
        bool TryGetDbInfo(PropertyInfo property, out DbInfoDescriptor descriptor);

        bool TryGetDbContainerName(PropertyInfo property, out string containerName);
    }
}
