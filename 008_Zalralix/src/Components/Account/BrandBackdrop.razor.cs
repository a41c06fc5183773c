using Microsoft.AspNetCore.Components;

namespace Zalralix.Components.Account;

/// <summary>
/// Backdrop used by the sign-in dialogs: the Jalsavo beam mark plus a glow. The content renders above
/// the backdrop.
/// </summary>
public partial class BrandBackdrop : ComponentBase
{
	/// <summary>CSS width of the beam mark.</summary>
	[Parameter] public string RaysWidth { get; set; } = "60%";

	/// <summary>The dialog content, rendered above the backdrop.</summary>
	[Parameter] public RenderFragment? ChildContent { get; set; }

	/// <summary>Additional CSS classes.</summary>
	[Parameter] public string? Class { get; set; }

	/// <summary>Whether dragging the backdrop moves the window.</summary>
	[Parameter] public bool Draggable { get; set; } = true;
}
