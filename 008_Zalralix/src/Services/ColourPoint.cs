namespace Zalralix.Services;

/// <summary>One pixel of a sample image: its index, its L, a and b values, and its colour as red, green and blue.</summary>
public sealed record ColourPoint(int Pixel, float L, float A, float B, byte Red, byte Green, byte Blue)
{
	/// <summary>The pixel's colour as a hex code, in CSS order: R, G, B.</summary>
	public string Colour => $"#{Red:X2}{Green:X2}{Blue:X2}";
}
