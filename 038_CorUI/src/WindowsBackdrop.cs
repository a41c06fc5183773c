namespace CorUI
{
    /// <summary>
    /// Which Windows 11 system backdrop to apply to the window's native background.
    /// Has no effect on macOS/Linux (or Windows 10).
    /// </summary>
    public enum WindowsBackdrop
    {
        /// <summary>No system backdrop.</summary>
        None,
        /// <summary>Mica — an opaque material that samples the desktop wallpaper.</summary>
        Mica,
        /// <summary>Acrylic — a blurred, translucent material.</summary>
        Acrylic,
        /// <summary>Mica used for tabbed/document (Explorer/Word-style) windows.</summary>
        TabbedMica,
    }
}
