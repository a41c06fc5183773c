using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Zalralix.Components.Ai;

/// <summary>
/// The primary button for engaging Zalralix Assist, showing the assistant's glyph.
/// </summary>
public partial class AiButton : ComponentBase
{
	/// <summary>
	/// Small and Large add a matching CSS class and glyph size; Regular adds no class and uses a 22
	/// px glyph.
	/// </summary>
	public enum AiButtonSize { Small, Regular, Large }

	/// <summary>Optional text label. Without one the button shows only the glyph.</summary>
	[Parameter] public string? Label { get; set; }

	/// <summary>The button's tooltip.</summary>
	[Parameter] public string? Title { get; set; }

	/// <summary>Shows the button as engaged.</summary>
	[Parameter] public bool Active { get; set; }

	/// <summary>Shows the button as busy, with an active glyph.</summary>
	[Parameter] public bool Busy { get; set; }

	/// <summary>Disables the button.</summary>
	[Parameter] public bool Disabled { get; set; }

	/// <summary>When set, a click does not propagate to the surrounding clickable element.</summary>
	[Parameter] public bool StopPropagation { get; set; }

	/// <summary>Additional css classes, e.g. for absolute positioning.</summary>
	[Parameter] public string? Class { get; set; }

	/// <summary>Size of the button, defaults to <see cref="AiButtonSize.Regular"/>.</summary>
	[Parameter] public AiButtonSize Size { get; set; } = AiButtonSize.Regular;

	/// <summary>
	/// Bound to the button's click; with StopPropagation set, the click also stays inside the
	/// button.
	/// </summary>
	[Parameter] public EventCallback OnClick { get; set; }

	/// <summary>Optional content that's rendered inside the button body.</summary>
	[Parameter] public RenderFragment? ChildContent { get; set; }

	/// <summary>
	/// Regular maps to an empty string, so the base ai-button styling applies without a size class.
	/// </summary>
	private string SizeClass => Size switch
	{
		AiButtonSize.Small => "small",
		AiButtonSize.Large => "large",
		_ => ""
	};

	/// <summary>
	/// Pixel size handed to AiGlyph; Regular's 22 equals the glyph's own default size.
	/// </summary>
	private int GlyphSize => Size switch
	{
		AiButtonSize.Small => 18,
		AiButtonSize.Large => 28,
		_ => 22
	};
}
