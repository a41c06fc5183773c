/*
 * Immutable options record selecting the macOS traffic-light style, which is Expanded unless set
 * at init.
 */
namespace CorUI;

public record MacWindowOptions
{
	public MacTrafficLightStyle MacTrafficLightStyle { get; init; } = MacTrafficLightStyle.Expanded;
}
