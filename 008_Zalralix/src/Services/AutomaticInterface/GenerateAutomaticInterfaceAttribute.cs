namespace AutomaticInterface;

/// <summary>
/// Marks a class whose interface is kept beside it by hand (the AutomaticInterface generator is not used).
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
internal sealed class GenerateAutomaticInterfaceAttribute : Attribute
{
}
