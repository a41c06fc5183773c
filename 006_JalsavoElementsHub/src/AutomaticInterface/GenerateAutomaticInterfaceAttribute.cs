/*
 * Declares a class-only attribute with optional namespace, interface name and internal flag.
 */
namespace AutomaticInterface;

[AttributeUsage(AttributeTargets.Class)]
internal sealed class GenerateAutomaticInterfaceAttribute(string namespaceName = "", string interfaceName = "", bool asInternal = false) : Attribute;
