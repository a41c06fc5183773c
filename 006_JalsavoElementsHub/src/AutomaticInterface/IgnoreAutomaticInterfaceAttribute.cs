/*
 * Declares a marker attribute allowed on methods, properties and events.
 */
namespace AutomaticInterface;

[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event)]
internal sealed class IgnoreAutomaticInterfaceAttribute() : Attribute;
