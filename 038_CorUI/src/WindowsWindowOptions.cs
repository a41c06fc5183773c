namespace CorUI;

/// <summary>
/// Configuration options for Windows window style.
/// </summary>
public record WindowsWindowOptions
{
	/// <summary>
	/// Windows backdrop effect. Defaults to Mica.
	/// </summary>
	public WindowsBackdrop Backdrop { get; init; } = WindowsBackdrop.Mica;

	/// <summary>
	/// Dark mode startup background color (hex format, e.g., "#1B1B1B").
	/// </summary>
	public string? StartupBackgroundDark { get; init; }

	/// <summary>
	/// Light mode startup background color (hex format, e.g., "#FFFFFF").
	/// </summary>
	public string? StartupBackgroundLight { get; init; }

	/// <summary>
	/// Path to startup logo image (URL or data:image/png;base64 string).
	/// </summary>
	public string? StartupLogoPath { get; init; }

	/// <summary>
	/// Startup splash message text.
	/// </summary>
	public string? StartupMessage { get; init; }
}
