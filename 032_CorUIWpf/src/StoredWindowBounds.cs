/*
 * Holds a window's saved size and whether it was maximized.
 */
namespace CorUI.Wpf
{
	internal sealed record StoredWindowBounds(double Width, double Height, bool Maximized);
}
