/*
 * Declares two stateless marker attributes, one for classes and one for methods, properties and
 * events.
 */
namespace AutomaticInterface
{
    [System.AttributeUsage(System.AttributeTargets.Class)]
    internal sealed class GenerateAutomaticInterfaceAttribute : System.Attribute
    {
        /// <summary>
        /// The arguments are kept only in the attribute metadata of the marked class, not in any
        /// field.
        /// </summary>
        internal GenerateAutomaticInterfaceAttribute(string namespaceName = "", string interfaceName = "", bool asInternal = false)
        {
        }
    }

    [System.AttributeUsage(System.AttributeTargets.Method | System.AttributeTargets.Property | System.AttributeTargets.Event)]
    internal sealed class IgnoreAutomaticInterfaceAttribute : System.Attribute
    {
        internal IgnoreAutomaticInterfaceAttribute()
        {
        }
    }
}
