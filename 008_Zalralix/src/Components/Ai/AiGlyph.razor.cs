using Microsoft.AspNetCore.Components;

namespace Zalralix.Components.Ai;

/// <summary>
/// Zalralix Assist mark: a ring around a sparkles icon.
/// </summary>
public partial class AiGlyph : ComponentBase
{
	/// <summary>Shows the glyph as active.</summary>
	[Parameter] public bool Active { get; set; }
	/// <summary>
	/// A filled sparkle is drawn at 55% of the square, never below 10 px, e.g. 22 gives 12 and 18
	/// gives 10; an outline uses the full size.
	/// </summary>
	private int IconSize => Filled ? Math.Max(10, (int)Math.Round(Size*0.55)) : Size;

	/// <summary>The size of the whole glyph square in pixels.</summary>
	[Parameter] public int Size { get; set; } = 22;

	/// <summary>Whether to show the sparkle filled in, or as outline.</summary>
	[Parameter] public bool Filled { get; set; } = true;
}
