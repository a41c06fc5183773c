/*
 * Attribute for a property that records the name of a container, given once in the constructor.
 */
using System;

namespace Jalsavo.Sdk.Devices.Business.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DbContainerAttribute : Attribute
    {
        public string ContainerName { get; }

        public DbContainerAttribute(string containerName)
        {
            // A null name throws ArgumentNullException when the attribute is created, for example
            // when reflection reads it.
            ContainerName = containerName ?? throw new ArgumentNullException(nameof(containerName));
        }
    }
}
