using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CorUI.Wpf
{
	// Decides whether WebView2's GPU compositing is worth using. Without
	// hardware acceleration (software/WARP rendering, e.g. in a VM with no GPU or
	// RDP without an RDP GPU), that GPU process cannot function and only adds
	// handshake errors, so the host turns it off. The RenderCapability.Tier
	// check runs once and is cached for the process lifetime because it queries
	// WPF rendering state that does not change after startup.
	internal static class GpuCapability
	{
		/// <summary>
		/// RenderCapability.Tier keeps the rendering tier in its high word, so shifting right by 16
		/// gives 0, 1 or 2. Only zero counts as software rendering.
		/// </summary>
		private static readonly Lazy<bool> HardwareAccelerated = new Lazy<bool>(() => (RenderCapability.Tier >> 16) > 0);

		// True only when WPF reports a hardware rendering tier (1 or higher); false under WARP/software.
		public static bool IsHardwareAccelerated => HardwareAccelerated.Value;
	}
}
