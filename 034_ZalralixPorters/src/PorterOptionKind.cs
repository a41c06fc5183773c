/*
 * Defines four option value kinds: text, number, toggle and choice.
 */
namespace Zalralix.Porters;

public enum PorterOptionKind
{
	Text,
	Number,
	Toggle,
	Choice
}
